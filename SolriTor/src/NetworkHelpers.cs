/*
 * Wraps Windows network queries and system actions. NetConnectionProperty pairs an adapter with
 * its Network List Manager connection and network objects, and its query methods turn a missing
 * object or a failing COM call into a fixed fallback value. ScriptTool runs an executable hidden
 * and returns its exit code and standard output. VirtualWiFi finds the virtual Wi-Fi device,
 * checks with retries that an adapter holds a given IPv4 address, sets a static address and caches
 * the virtual adapter id. The only state shared between calls is VirtualWiFi's static cached id.
 */
using System;
using System.Text;
using System.Threading;
using System.ServiceProcess;
using System.Security;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Collections.Generic;

using NETCONLib;
using NETWORKLIST;

using Newtonsoft.Json;

namespace SolriTor
{
    
    /// <summary>
    /// Holds one adapter with the connection and network it maps to. The constructor leaves
    /// iNetConn and iNetwork null, so the caller must assign them; until then IsNetwork,
    /// NetworkName, IsConnected and IsConnectedToInternet return their fallback values.
    /// </summary>
    public class NetConnectionProperty
    {
        public NetworkAdapter adapter;
        public INetworkConnection iNetConn;
        public INetwork          iNetwork;

        public NetConnectionProperty(NetworkAdapter networkAdapter)
        {
            adapter = networkAdapter;
        }

        /// <summary>
        /// Joins the adapter text with the connection and network dumps. A null connection or
        /// network still gives a "null ..." line, but exceptions from the COM calls inside the two
        /// helpers are not caught and reach the caller.
        /// </summary>
        public string String()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(adapter.String());
            sb.Append(INetworkConnectionToString(iNetConn));
            sb.Append(INetworkToString(iNetwork));

            return sb.ToString();
        }

        public static string INetworkConnectionToString(INetworkConnection iNwc)
        {
            StringBuilder sb = new StringBuilder();

            if (iNwc == null) {
                sb.Append("null INetworkConnection\n");
            }
            else
            {
                sb.AppendFormat("ConnectionId: {0:s}\n", iNwc.GetConnectionId().ToString());
                sb.AppendFormat("DomainType: {0:s}\n", iNwc.GetDomainType().ToString());
                sb.AppendFormat("IsConnected: {0:s}\n", iNwc.IsConnected.ToString());
                sb.AppendFormat("IsConnectedToInternet: {0:s}\n", iNwc.IsConnectedToInternet.ToString());
            }

            return sb.ToString();
        }

        public static string INetworkToString(INetwork iNw)
        {
            StringBuilder sb = new StringBuilder();
             if (iNw == null)
             {
                 sb.Append("null INetwork\n");
             }
             else
             {
                 sb.AppendFormat("Network Name : {0:s}\n", iNw.GetName());
             }

            return sb.ToString();   
        }

        /// <summary>
        /// True only when the held network's id equals nwId. A missing network object and a
        /// throwing COM call both count as no match.
        /// </summary>
        public bool IsNetwork(Guid nwId)
        {
            if (iNetwork == null)
            {
                return false;
            }
            else
            {
                try
                {
                    return iNetwork.GetNetworkId().Equals(nwId);
                }
                catch
                {
                    return false;
                }
            }
        }

        public string NetworkName()
        {
            if (iNetwork == null)
            {
                return "NO NETWORK";
            }
            else
            {
                try
                {
                    return iNetwork.GetName();
                }
                catch
                {
                    // This text differs from the null case, so a log can tell a network object
                    // that was never set from one whose call failed.
                    return "NO NETWORK(CHANGED OR OTHER ERRORS)";
                }
            }
        }

        public bool IsConnected()
        {
            
            if (iNetConn == null)
            {
                return false;
            }
            else
            {
                try
                {
                    return iNetConn.IsConnected;
                }
                catch
                {
                    return false;
                }
            }
        }

        public bool IsConnectedToInternet()
        {
            if (iNetConn == null)
            {
                return false;
            }
            else
            {
                try
                {
                    return iNetConn.IsConnectedToInternet;
                }
                catch
                {
                    return false;
                }
            }
        }
    }

    class ScriptTool
    {
        /// <summary>
        /// Seconds for the first wait in RunExe. With 0 that wait returns at once, and the output
        /// read after it does the real waiting.
        /// </summary>
        public const int WAIT_FOR_EXIT = 0;
        /// <summary>
        /// Returned when starting or reading the process throws. A child that really exits with
        /// 65535 looks the same as a failure.
        /// </summary>
        public const int CRASH_EXIT_CODE = 65535;

        public static int RunExe(string exeFileName, string args,out string output)
        {
            output = "";

            int nExitCode = CRASH_EXIT_CODE;
          
            Logger.Instance.Info(string.Format("Execute {0} : {1}", exeFileName, args));
            System.Diagnostics.ProcessStartInfo ProcessInfo =
                new System.Diagnostics.ProcessStartInfo()
                {
                    FileName = exeFileName,
                    Arguments = args,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                };

            try
            {
                System.Diagnostics.Process Process = System.Diagnostics.Process.Start(ProcessInfo);
                // Decodes the raw output stream with Encoding.Default, which on .NET Framework is
                // the system ANSI code page.
                System.IO.StreamReader srOutput = new System.IO.StreamReader(Process.StandardOutput.BaseStream, Encoding.Default);
                if (Process != null)
                {
                    Process.WaitForExit((int)TimeSpan.FromSeconds(WAIT_FOR_EXIT).TotalMilliseconds);
                    // Reading to the end before the blocking wait drains the pipe. A child that
                    // writes more than the pipe buffer holds is then not stuck on a full pipe
                    // while this thread waits for it to exit.
                    output = srOutput.ReadToEnd();
                    // The child may close its output before it exits, so its exit is awaited
                    // before ExitCode is read.
                    Process.WaitForExit();
                    nExitCode = Process.ExitCode;

                    srOutput.Close();
                    Process.Close();
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Info(string.Format("Execute {0} : {1}", exeFileName, args));
                Logger.Instance.Error("Execute Failed;" + exc.ToString());
                nExitCode = CRASH_EXIT_CODE;
            }
        
            return nExitCode;
        }

        public static int RunExe(string exeFileName, string args)
        {
           string dummyString;
           return RunExe(exeFileName, args,out dummyString);
        }

        /// <summary>
        /// Only exit code 0 counts as success, so a crash, reported as 65535, gives false.
        /// </summary>
        public static bool RunCmd(string exeFileName, string args)
        {
            return RunExe(exeFileName, args) == 0;
        }
    }

    public static class VirtualWiFi
    {
        /// <summary>
        /// Reads the virtual Wi-Fi device from WMI. It returns UNKNOWN with an empty guid when the
        /// device is absent, DISABLED when ConfigManagerErrorCode is non-zero, and ENABLED when it
        /// is zero, which WMI uses for a working device.
        /// </summary>
        static private DEVICE_STATUS GetVirtualWifiStatus(out string guid)
        {
            System.Management.ManagementObject virtualWifi = NetworkDeviceTool.GetVirtualWifiMo();
            guid = "";

            if (virtualWifi == null)
            {
                Logger.Instance.Debug("not found virtual wifi");
                return DEVICE_STATUS.UNKNOWN;
            }

            guid = (string)(virtualWifi["GUID"]);
            uint ret = (uint)virtualWifi["ConfigManagerErrorCode"];
            if (ret != 0)
            {
                Logger.Instance.Debug("find virtual wifi disabled");
                return DEVICE_STATUS.DISABLED;
            }

            Logger.Instance.Debug("find virtual wifi enabled");
            return DEVICE_STATUS.ENABLED;
        }

        /// <summary>
        /// Looks up the adapter by friendly name in the IP Helper list and checks whether address is
        /// among its IPv4 unicast addresses.
        /// </summary>
        private static bool GetRalteroIpSuccessByHlp(NetworkInterface ni, string address)
        {
            //Find the Raltero Ip OK in HelperApi
            try
            {
                string name = ni.Name;
                IList<IpHlpApi.IP_ADAPTER_ADDRESSES> ips = IpHlpApi.GetIPAdapters(IpHlpApi.FAMILY.AF_INET);
                IpHlpApi.IP_ADAPTER_ADDRESSES item = new IpHlpApi.IP_ADAPTER_ADDRESSES();
                // When several adapters share the friendly name, the last one wins. When none
                // matches, the freshly constructed item is queried instead.
                for (int i = 0; i < ips.Count; i++)
                {
                    if (name == ips[i].FriendlyName)
                    {
                        item = ips[i];
                    }
                }

                IList<IPAddress> list = IpHlpApi.GetUnicastIPAddresses(item);

                foreach (IPAddress one in list)
                {
                    string ipStr = one.ToString();
                    if (ipStr == address)
                    {
                        return true;
                    }               
                }

                return false;
            }
            catch (Exception exp)
            {
                Logger.Instance.Error("GetRalteroIpSuccessByHlp error: " + exp.Message +" "+exp.StackTrace);
            }

            return false;
        }

        //Success:true 
        //Error:false
        public static bool GetRalteroIpSuccessByHlpEx(NetworkInterface nwFace, string address)
        {          
            // Tries up to three times and sleeps 1.5 s after every miss, the last one included. An
            // address that never appears therefore costs about 4.5 s plus lookup time before false
            // is returned.
            int retryTime = 3;
            bool success = false;

            while (retryTime > 0)
            {
                if (GetRalteroIpSuccessByHlp(nwFace, address))
                {
                    success = true;
                    break;
                }
          
                retryTime--;
                System.Threading.Thread.Sleep(1500);
                Logger.Instance.Error("check result of GetRalteroIpSuccessByHlp(). retrying..." + retryTime);   
            }

            return success;
        }

        public static bool SetStaticIP(NetworkInterface nwFace, string ip)
        {
            IpManager mgr = IpManager.Create(nwFace.Id);
            if (mgr == null)
            {
                return false;
            }

            return mgr.SetStaticIP(ip, "255.255.255.0", null);
        }

        /// <summary>
        /// Guid.Empty means the id has not been looked up yet. A lookup that itself returns
        /// Guid.Empty is therefore repeated on the next call.
        /// </summary>
        public static Guid hot_spot_id = Guid.Empty;
        public static Guid GetVirtualAdapterId()
        {
            if (hot_spot_id.Equals(Guid.Empty))
            {
                hot_spot_id = NetworkDeviceTool.GetVirtualWifiAdapterId();
            }

            return hot_spot_id;
        }       
    }
}
