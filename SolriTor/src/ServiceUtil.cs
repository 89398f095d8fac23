/*
 * Does the Windows-side work of a hosted Wi-Fi hotspot service: enabling the virtual Wi-Fi
 * adapter, starting and stopping the hosted network, the DHCP service and connection sharing,
 * giving the hotspot adapter a static IPv4 address, and adjusting adapter power settings in the
 * registry. Shared state lives in the static HostedInfo, which StartHostednetwork fills with the
 * SSID, BSSID, adapter name and id, and which the stop, ICS and repair paths read and clear. The
 * hotspot, ICS and repair operations are serialized on the lockIcs monitor. Adapters are matched
 * across WMI Win32_NetworkAdapter instances, the NetworkInterface list, the native Wi-Fi client
 * and the IP helper by GUID, friendly name or MAC. External tools run hidden with redirected
 * output and a ten-second wait.
 */
using Microsoft.Win32;
using NativeWifi;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SolriTor
{
    // virtual wifi failed err code
    public enum VIRWIFI_FAILED_CODE
    {
        /// <summary>
        /// Non-zero results of GetVirtualWifiStatus; a result of 0 means the adapter was found
        /// enabled.
        /// </summary>
        VIRWIFI_ENABLE_FAILED = 1,
        VIRWIFI_NOT_INSTALL = 2
    };

    public static class ServiceUtil
    {

        /// <summary>
        /// Native Wi-Fi client created once in the static constructor; it stays null if creation
        /// throws, and SetWlanIntf and IsRealWifiAdapter then report false.
        /// </summary>
        private static WlanClient wlanClient = null;


        /// <summary>
        /// Written by StartHostednetwork, cleared by StopHostednetwork, CloseICS and AutoRepair,
        /// and read by IsVirtualWifi and the ICS logging.
        /// </summary>
        public static HostednetworkInfo HostedInfo = new HostednetworkInfo();

        /// <summary>
        /// Base registry path of a device class key; OpenRegistryKeyForManagerNic appends a
        /// four-digit instance subkey to it.
        /// </summary>
        private const string REGISTRY_PATH = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}\";

        static ServiceUtil()
        {
            // A failure is only logged, so the class still initializes without the Wi-Fi client.
            try
            {
                wlanClient = new WlanClient();
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e.Message);
            }
        }

        /// <summary>
        /// Matches the interface to WMI adapters by GUID and returns true only when a matching
        /// adapter has NetEnabled true; no match, or a disabled match, gives false.
        /// </summary>
        private static bool IsAvailableVirtualWifi(NetworkInterface face)
        {
            ManagementClass nc = new ManagementClass("Win32_NetworkAdapter");
            ManagementObjectCollection adapters = nc.GetInstances();
            foreach (ManagementObject objMO in adapters)
            {
                string gid = (string)objMO["GUID"];
                if (face.Id == gid)
                {
                    bool net_enabled = (bool)objMO["NetEnabled"];
                    if (net_enabled)
                        return true;
                    else
                    {
                        Logger.Instance.Info("can not use this virtual wifi");
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the first WMI adapter whose upper-cased PNP id contains VWIFIMP_SAP, or VWIFIMP
        /// without VWIFIMP_WFD, and hands it back in net. Returns 0 when its ConfigManagerErrorCode
        /// is 0 and VIRWIFI_ENABLE_FAILED for any other code. When no adapter matches, it returns
        /// VIRWIFI_NOT_INSTALL with net null.
        /// </summary>
        private static int GetVirtualWifiStatus(out ManagementObject net)
        {
            ManagementClass nc = new ManagementClass("Win32_NetworkAdapter");
            ManagementObjectCollection adapters = nc.GetInstances();
            foreach (ManagementObject objMO in adapters)
            {
                bool phyAdapter = (bool)objMO["PhysicalAdapter"];
                string pnpId = (string)objMO["PNPDeviceID"];
                if (pnpId != null)
                {
                    pnpId = pnpId.ToUpper();
                    Logger.Instance.Debug("pnpId: " + pnpId);
                    // Example: an id containing VWIFIMP_WFD but not VWIFIMP_SAP is skipped, while
                    // one containing VWIFIMP_SAP is taken even if it also contains VWIFIMP_WFD.
                    if ((pnpId.Contains("VWIFIMP_SAP") || (pnpId.Contains("VWIFIMP") && !pnpId.Contains("VWIFIMP_WFD"))))
                    {
                        net = objMO;
                        uint error_code = (uint)objMO["ConfigManagerErrorCode"];
                        if (error_code != 0)
                        {
                            Logger.Instance.Debug("find virtual wifi disabled");
                            return (int)VIRWIFI_FAILED_CODE.VIRWIFI_ENABLE_FAILED;
                        }

                        Logger.Instance.Debug("find virtual wifi enabled");
                        return 0;


                    }
                }
            }
            Logger.Instance.Debug("not found virtual wifi");
            net = null;
            return (int)VIRWIFI_FAILED_CODE.VIRWIFI_NOT_INSTALL;
        }

        /// <summary>
        /// Runs the device-control executable located in the running program's folder. It picks the
        /// x86 build when Distinguish64or32System reports "32" and the x64 build otherwise. It
        /// waits up to ten seconds and returns true only for exit code 0; if the process cannot be
        /// started, output stays null and the result is false.
        /// </summary>
        private static bool RunVWifiCmd(string arg, out string output)
        {
            output = null;
            bool ret = false;
            string Filename = "devcon_win7_x64_r.exe";

            string bit = Logger.Distinguish64or32System();
            if (bit == "32")
            {
                Filename = "devcon_win7_x86_r.exe";
            }
            string path = Process.GetCurrentProcess().MainModule.FileName;
            // The folder is kept with its trailing backslash, e.g. C:\App\svc.exe gives C:\App\
            // before the tool name is appended.
            int pos = path.LastIndexOf("\\");
            path = path.Substring(0, pos + 1);
            path += Filename;

            Logger.Instance.Debug("run cmd " + path + " " + arg);
            ProcessStartInfo psi = new ProcessStartInfo()
            {
                FileName = path,
                Arguments = arg,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                UseShellExecute = false
            };
            Process proc = Process.Start(psi);
            if (proc != null)
            {
                StreamReader sout = new StreamReader(proc.StandardOutput.BaseStream, Encoding.Default);
                proc.WaitForExit(10000);
                int exitCode = proc.ExitCode;
                output = sout.ReadToEnd();

                sout.Close();
                proc.Close();
                ret = (exitCode == 0) ? true : false;
            }


            Logger.Instance.Info("Execute: end");
            return ret;

        }

        /// <summary>
        /// Makes up to five passes. Each pass checks the virtual adapter and returns as soon as it
        /// reports enabled. If the adapter exists but is disabled, the device tool is asked to
        /// enable it and the next pass re-checks. When the adapter is not installed, a pass does
        /// nothing, so the loop simply runs out. The caller gets no outcome either way.
        /// </summary>
        private static void EnableVirtualWifi()
        {
            int max_retry = 5;
            while (max_retry > 0)
            {
                max_retry--;
                Logger.Instance.Debug("try enable virtual wifi " + max_retry);

                ManagementObject net;
                int status = GetVirtualWifiStatus(out net);
                if (status == 0)
                {
                    return;
                }

                if (status == (int)VIRWIFI_FAILED_CODE.VIRWIFI_ENABLE_FAILED)
                {
                    string output = null;
                    // The tool selects devices by the *VWIFIMP* wildcard pattern, covering every
                    // matching virtual adapter.
                    string cmd = " enable \"*VWIFIMP*\"";
                    RunVWifiCmd(cmd, out output);
                    Logger.Instance.Debug(output);
                }
                else if (status != (int)VIRWIFI_FAILED_CODE.VIRWIFI_NOT_INSTALL)
                {
                    Logger.Instance.Debug("unknown return value");
                }
            }

            return;
        }

        /// <summary>
        /// Brings up the hotspot under lockIcs. It enables the virtual adapter, restarts the hosted
        /// network with the SSID and passphrase, and starts DHCP. It then records the BSSID and the
        /// matching adapter's name and id in HostedInfo and gives that adapter
        /// CmdServer.HOTSPOT_IP. errCode is the hosted network start result, or -1 if that call is
        /// not reached. Any failure, including an exception, stops DHCP again in the finally block.
        /// </summary>
        public static bool StartHostednetwork(string ssid, string pass, out int errCode)
        {
            bool suc = false;
            errCode = -1;

            // ICS monitoring is stopped before the lock is taken and is not restarted by this
            // method.
            IcsController.Instance.StopMonitor();
            lock (lockIcs)
            {
                HostedInfo.Ssid = ssid;

                try
                {
                    EnableVirtualWifi();
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(e.Message);
                }

                // Any hosted network already running is stopped before the new start.
                SolreTix.WlanController.Instance().StopHostedNetwork();
                try
                {
                    // This DHCP result is overwritten by the errCode check below, so it does not
                    // decide success.
                    suc = StartDHCPService();
                    errCode = SolreTix.WlanController.Instance().StartHostedNetwork(ssid, pass);
                    if (errCode == 0)
                    {
                        IcsController.Instance.StopHotSpot();

                        suc = true;
                        SolreTix.WlanStatus ws = SolreTix.WlanController.Instance().QueryStatus();

                        Logger.Instance.Info("hotspot bssid=" + ws.BSSID + " : " + ws.deviceGuid);
                        // Without a BSSID, HostedInfo keeps its previous name, and SetStaticIP
                        // below looks up whatever adapter name is already stored.
                        if (ws.BSSID != null && ws.BSSID != "")
                        {
                            HostedInfo.Mac = ws.BSSID;
                            NetworkInterface[] faces = NetworkInterface.GetAllNetworkInterfaces();

                            foreach (NetworkInterface face in faces)
                            {
                                // face.Id is the interface GUID as a string, so it is parsed to
                                // compare with the GUID from the WLAN status.
                                if (ws.deviceGuid.Equals(new Guid(face.Id)))
                                {
                                    HostedInfo.Name = face.Name;
                                    HostedInfo.hot_spot_id = face.Id;
                                    Logger.Instance.Debug("HostedInfo.name:" + HostedInfo.Name + " : " + HostedInfo.hot_spot_id);
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        suc = false;
                    }

                    // The lite form sets only address and mask, with no gateway.
                    if (suc)
                        suc = SetStaticIP(CmdServer.HOTSPOT_IP, HostedInfo.Name, true);
                }
                catch (Exception e)
                {
                    suc = false;
                    Logger.Instance.Error(e.Message + e.StackTrace);
                }
                finally
                {
                    if (!suc)
                    {
                        StopDHCPService();
                    }
                }
                
            }

            return suc;
        }

        /// <summary>
        /// Monitor taken by start, stop, ICS and repair operations so that they run one at a time.
        /// </summary>
        private static object lockIcs = new object();
        /// <summary>
        /// Returns true once the hotspot is torn down. It clears the adapter name, MAC and public
        /// network but keeps hot_spot_id.
        /// </summary>
        public static bool StopHostednetwork()
        {
            bool suc = false;
            lock (lockIcs)
            {
                // 停止public网络共享
                IcsController.Instance.StopHotSpot();
                // Sharing is stopped and ICS closed before the adapter is disabled and DHCP is
                // stopped.
                IcsController.Instance.CloseIcs();

                // The adapter is found by the GUID parsed from hot_spot_id, as stored by the last
                // StartHostednetwork.
                NetworkDeviceTool.Disable(GuidWrapper.Parse(HostedInfo.hot_spot_id));

                StopDHCPService();

                HostedInfo.Name = "";
                HostedInfo.Mac = "";
                HostedInfo.PubNet = "";
                suc = true;
            }

            return suc;
        }

        /// <summary>
        /// Void wrapper so StopHostednetwork fits a ThreadStart.
        /// </summary>
        private static void StopHostednetworkNoReturn()
        {
            StopHostednetwork();
        }

        // 异步停止热点。用于service停止，通知客户端已经停掉热点的情况
        public static void StopHostednetworkAsync()
        {
            // The stop runs on a new thread and this returns at once; the caller gets no result or
            // completion signal.
            ThreadStart stHotspot = new ThreadStart(StopHostednetworkNoReturn);
            Thread thread = new Thread(stHotspot);
            thread.Start();
        }


        /// <summary>
        /// Converts an exception from DhcpService into a logged false.
        /// </summary>
        public static bool OpenDHCPPorts()
        {
            bool suc = false;
            try
            {
                DhcpService.OpenDHCPPorts();
                suc = true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e.Message);
            }
            return suc;
        }

        public static bool CloseDHCPPorts()
        {
            bool suc = false;
            try
            {
                DhcpService.CloseDHCPPorts();
                suc = true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e.Message);
            }
            return suc;
        }

        /// <summary>
        /// Calls the same DhcpService methods as OpenDHCPPorts; CloseDHCPPortsXP likewise mirrors
        /// CloseDHCPPorts.
        /// </summary>
        public static bool OpenDHCPPortsXP()
        {
            bool suc = false;
            try
            {
                DhcpService.OpenDHCPPorts();
                suc = true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e.Message);
            }
            return suc;
        }

        public static bool CloseDHCPPortsXP()
        {
            bool suc = false;
            try
            {
                DhcpService.CloseDHCPPorts();
                suc = true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e.Message);
            }
            return suc;
        }

        /// <summary>
        /// Runs netsh hidden with the given arguments and standard output redirected. It waits up
        /// to ten seconds, then reads the full output, and returns true only for exit code 0. If
        /// Process.Start returns null, output stays empty and the result is false.
        /// </summary>
        public static bool RunNetshWithArgs(string args, out string output)
        {
            output = "";
            bool ret = false;
            Logger.Instance.Info(string.Format("Execute: netsh {0}", args));
            ProcessStartInfo psi = new ProcessStartInfo()
            {
                FileName = "netsh",
                Arguments = args,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                UseShellExecute = false
            };
            Process proc = Process.Start(psi);
            if (proc != null)
            {
                StreamReader sout = new StreamReader(proc.StandardOutput.BaseStream, Encoding.Default);
                proc.WaitForExit(10000); // 等待最多10s
                int exitCode = proc.ExitCode;
                output = sout.ReadToEnd();

                sout.Close();
                proc.Close();
                ret = (exitCode == 0) ? true : false;
            }


            Logger.Instance.Info("Execute: end");
            return ret;
        }

        /// <summary>
        /// Overload for callers that need only the result; on failure the captured output is logged
        /// as an error.
        /// </summary>
        private static bool RunNetshWithArgs(string args)
        {
            string output;
            bool suc = RunNetshWithArgs(args, out output);
            if ( !suc )
            {
                Logger.Instance.Error(output);
            }
            return suc;
        }

        /// <summary>
        /// Formats MAC bytes as uppercase hex without separators, e.g. bytes 00 1A 2B give
        /// "001A2B", the form IsVirtualWifi compares with HostedInfo.Mac.
        /// </summary>
        private static string MacAddrToString(byte[] bytes)
        {
            string str = BitConverter.ToString(bytes);
            str = str.Replace("-", "");
            str = str.ToUpper();
            return str;

        }

        /// <summary>
        /// Identifies the hosted network adapter. It is a wireless interface whose MAC equals the
        /// recorded BSSID and that is not one of the native Wi-Fi client's own interfaces.
        /// </summary>
        public static bool IsVirtualWifi(NetworkInterface face)
        {
            if (face.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)
                return false;

            // An empty Mac means no hotspot is recorded, so no interface counts as virtual.
            if (HostedInfo.Mac == "")
            {
                return false;
            }

            byte[] mac = face.GetPhysicalAddress().GetAddressBytes();
            string faceMac = MacAddrToString(mac);
            Logger.Instance.Debug("check " + face.Name + ", " + faceMac);
            if (faceMac == HostedInfo.Mac)
            {
                bool isReal = IsRealWifiAdapter(face);
                if (isReal) return false;
                Logger.Instance.Info("find virtual wifi " + face.Name + ", " + face.Description);
                return true;
            }

            return false;
        }

        #region operation
        /// <summary>
        /// Returns the first interface of the requested type that passes every filter: up,
        /// IPv4-capable, and with at least one gateway. The hosted adapter, virtual ethernet,
        /// loopback, tunnel and TAP-Windows adapters are excluded, and NetworkInterfaceType.Unknown
        /// accepts any type. Returns null when none qualifies.
        /// </summary>
        private static NetworkInterface GetPublicNetwork(NetworkInterfaceType type)
        {
            NetworkInterface[] facelist = NetworkInterface.GetAllNetworkInterfaces();

            foreach (var face in facelist)
            {
                if (IsVirtualWifi(face))
                    continue;
                if (isVirtualEthernet((face)))
                    continue;
                if (face.NetworkInterfaceType == NetworkInterfaceType.Loopback || face.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    continue;
                if (face.OperationalStatus != OperationalStatus.Up)
                    continue;
                if (!face.Supports(NetworkInterfaceComponent.IPv4))
                    continue;
                if (face.Description.StartsWith("TAP-Windows Adapter"))
                    continue;

                if (face.NetworkInterfaceType == type || type == NetworkInterfaceType.Unknown)
                {
                    if (face.GetIPProperties().GatewayAddresses != null &&
                        face.GetIPProperties().GatewayAddresses.Count > 0)
                    {
                        return face;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// This overload takes IcsController's choice of public network instead of the type-based
        /// scan above.
        /// </summary>
        private static bool GetPublicNetwork(out NetworkInterface ni)
        {
            ni = IcsController.Instance.GetPublicNetwork();
            if (ni != null)
                return true;

            return false;
        }

        /// <summary>
        /// The initial ICS_OPENING is returned only if OpenIcs throws. The success line is logged
        /// whatever OpenIcs returned.
        /// </summary>
        public static int OpenICS()
        {
            int ret = CmdClient.ICS_OPENING;
            lock (lockIcs)
            {
                ret = IcsController.Instance.OpenIcs();

                Logger.Instance.Info("Success OpenICS " + HostedInfo.PubNet + "<-->" + HostedInfo.Name);
            }
            return ret;
        }

        /// <summary>
        /// Closes sharing under lockIcs and clears the recorded public network and its sharing id,
        /// whatever CloseIcs returns. The initial ICS_CLOSING remains only if CloseIcs throws.
        /// </summary>
        public static int CloseICS()
        {
            int ret = CmdClient.ICS_CLOSING;

            lock (lockIcs)
            {
                Logger.Instance.Info("Try CloseICS " + HostedInfo.PubNet + "<-->" + HostedInfo.Name);


                ret = IcsController.Instance.CloseIcs();

                HostedInfo.PubNet = "";
                HostedInfo.public_sharing_id = null;
            }

            return ret;
        }

        /// <summary>
        /// Under lockIcs, stops ICS monitoring and calls WaitEventDone with 60. It then resets the
        /// network environment, forgets the public network and reapplies the hotspot static IP to
        /// the recorded adapter. It returns 0 regardless of SetStaticIP's result.
        /// </summary>
        public static int AutoRepair()
        {
            lock (lockIcs)
            {
                IcsController.Instance.StopMonitor();
                IcsController.Instance.WaitEventDone(60);
                DiagnosticTool.ResetEnvironment();
                HostedInfo.PubNet = "";

                SetStaticIP(CmdServer.HOTSPOT_IP, HostedInfo.Name, true);
            }

            return 0;
        }
        #endregion


        /// <summary>
        /// Returns true as soon as the file exists. The background thread polls every 500 ms
        /// until no Raltero process with Raltero.exe in its file name remains, then starts the package.
        /// </summary>
        public static bool InstallUpdate(string path)
        {
            if( !File.Exists( path ) )
            {
                Logger.Instance.Error("file not exist. " + path);
                return false;
            }

            Thread oThread = new Thread(new ThreadStart(() =>
            {
                try
                {
                    bool clientRunning = true;
                    do
                    {
                        clientRunning = false;
                        // Processes are matched by name first and then by main module path.
                        Process[] pproc = Process.GetProcessesByName("Raltero");
                        foreach(Process p in pproc)
                        {
                            if (p.MainModule.FileName.Contains("Raltero.exe"))
                            {
                                clientRunning = true;
                                break;
                            }
                        }

                        if (clientRunning)
                            Thread.Sleep(500);

                    } while (clientRunning);

                    // Process.Start with a path uses shell execution, so the package opens through
                    // its file association.
                    Process.Start(path);
                }
                catch (Exception e)
                {
                    // Any exception, such as one from reading another process's MainModule, ends
                    // the thread after logging, without starting the package.
                    Logger.Instance.Error(e.Message);
                }

                return;
            }));

            // 启动线程
            oThread.Start();

            
            return true;
        }

        /// <summary>
        /// Checks through the IP helper whether the adapter with ni's friendly name holds address
        /// among its IPv4 unicast addresses. If several names match, the last one is used. With no
        /// match, the default entry is queried. Any exception is logged and gives false.
        /// </summary>
        private static bool GetRalteroIpSuccessByHlp(NetworkInterface ni, string address)
        {
            // 检查成功
            try
            {
                string name = ni.Name;
                Logger.Instance.Debug("GetRalteroIpSuccessByHlp() " + name + "," + address);
                IList<IpHlpApi.IP_ADAPTER_ADDRESSES> adpters = IpHlpApi.GetIPAdapters(IpHlpApi.FAMILY.AF_INET);
                IpHlpApi.IP_ADAPTER_ADDRESSES adapter = new IpHlpApi.IP_ADAPTER_ADDRESSES();
                for (int i = 0; i < adpters.Count; ++i)
                {
                    if (name == adpters[i].FriendlyName)
                    {
                        adapter = adpters[i];
                    }
                }

                IList<IPAddress> addressList = IpHlpApi.GetUnicastIPAddresses(adapter);
                foreach (IPAddress ia in addressList)
                {
                    string ip = ia.ToString();
                    if (ip == address)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception e)
            {
                Logger.Instance.Debug(e.Message + e.StackTrace);
                return false;
            }

        }

        /// <summary>
        /// Same check through NetworkInterface's unicast list, comparing only IPv4 addresses as
        /// strings.
        /// </summary>
        private static bool GetRalteroIPSuccess(NetworkInterface ni, string address)
        {
            // 检查成功

            foreach (var uni in ni.GetIPProperties().UnicastAddresses)
            {
                if (uni.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    string ip = uni.Address.ToString();
                    if (ip == address)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool SetStaticIP(string ip, string hostedName, bool lite)
        {
            Logger.Instance.Debug("SetStaticIP: " + ip + ", " + hostedName);
            bool bsuc = false;

            NetworkInterface[] facelist = NetworkInterface.GetAllNetworkInterfaces();
            NetworkInterface ni = null;
            foreach (var face in facelist)
            {
                if (hostedName == face.Name)
                {
                    ni = face;
                    break;
                }
            }

            if (ni == null)
            {
                Logger.Instance.Error("not found the adapter: " + hostedName);
                return false;
            }

            bool found = false;
            foreach (var uni in ni.GetIPProperties().UnicastAddresses)
            {
                if (uni.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    string address = uni.Address.ToString();
                    if (address == ip)
                    {
                        found = true;
                        break;
                    }
                }
            }

            // maybe it is already setted. set status is success
            if (found)
            {
                Logger.Instance.Info(ip + " is already in virtual interface.");
                bsuc = true;
                return bsuc;
            }

            IpManager ipManager = IpManager.Create(ni.Id);
            if (ipManager == null)
                return false;


            if (lite)
                bsuc = ipManager.SetStaticIP(ip, "255.255.255.0", null);
            else
            {
                string gw = ip;
                int pos = gw.LastIndexOf(".");
                gw = gw.Substring(0, pos + 1);
                gw = gw + "1";
                bsuc = ipManager.SetStaticIP(ip, "255.255.255.0", gw);
            }

            // 检查
            int retry = 3;
            // Polls the IP helper up to three times, sleeping 1.5 s after each miss, but the
            // outcome is only logged and never changes bsuc.
            if (bsuc)
            {
                while (retry>0)
                {
                    if (GetRalteroIpSuccessByHlp(ni, ip))
                        break;

                    retry--;
                    System.Threading.Thread.Sleep(1500);
                    Logger.Instance.Error("check result of SetStaticIp(). retrying..." + retry);
                }
            }
            return bsuc;
        }

        /// <summary>
        /// Looks up the interface by name and switches it to DHCP through IpManager; a missing
        /// adapter or manager gives false.
        /// </summary>
        public static bool SetDynamicIP(string name)
        {
            Logger.Instance.Info("SetDynamicIP: " + name);
            NetworkInterface[] facelist = NetworkInterface.GetAllNetworkInterfaces();
            NetworkInterface ni = null;
            foreach (var face in facelist)
            {
                if (name == face.Name)
                {
                    ni = face;
                    break;
                }
            }

            if (ni == null)
            {
                Logger.Instance.Error("not found the adapter: " + name);
                return false;
            }

            IpManager ipManager = IpManager.Create(ni.Id);
            if (ipManager == null)
            {
                Logger.Instance.Error("Create IpManager error");
                return false;
            }


            return ipManager.SetDhcp();

        }

        /// <summary>
        /// Only op 1 is handled: it sets the named WLAN interface's Autoconf to val &gt; 0. Other
        /// op codes, an unknown name or a missing client give false.
        /// </summary>
        public static bool SetWlanIntf(string name, int op, int val)
        {
            if (wlanClient != null)
            {
                WlanClient.WlanInterface[] intfs = wlanClient.Interfaces;

                foreach (var intf in intfs)
                {
                    if (intf.InterfaceName == name)
                    {
                        if (op == 1)
                        {
                            intf.Autoconf = val > 0 ? true : false;
                            return true;
                        }

                        Logger.Instance.Debug("unknown op code :" + op);
                        return false;
                    }
                }
            }

            return false;
        }

        public static bool StartDHCPService()
        {
            // Starts the service with a default-constructed DhcpConfig.
            return DhcpService.StartService(new DhcpConfig());
        }

        public static bool StopDHCPService()
        {
            return DhcpService.StopService();
        }


        /// <summary>
        /// True when face's GUID equals any native Wi-Fi client interface GUID; IsVirtualWifi uses
        /// this to exclude such adapters.
        /// </summary>
        public static bool IsRealWifiAdapter(NetworkInterface face)
        {
            if (wlanClient != null)
            {
                WlanClient.WlanInterface[] intfs = wlanClient.Interfaces;
                if (intfs.Length > 0)
                {
                    foreach (WlanClient.WlanInterface intf in intfs)
                    {
                        Guid id = new Guid(face.Id);
                        if (id.Equals(intf.InterfaceGuid))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Milliseconds since the Unix epoch in UTC, truncated to a long.
        /// </summary>
        public static long CurrentTimeMillis()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        #region PnpCapabilities
        /// <summary>
        /// True when face matches, by GUID, a WMI adapter flagged physical whose upper-cased PNP id
        /// contains NET, SUN_VBOXNETFLTMP or VWIFIMP. Adapters that WMI reports as non-physical
        /// never match.
        /// </summary>
        public static bool isVirtualEthernet(NetworkInterface face)
        {
            ManagementClass nc = new ManagementClass("Win32_NetworkAdapter");
            ManagementObjectCollection adapters = nc.GetInstances();
            foreach (ManagementObject objMO in adapters)
            {
                string gid = (string)objMO["GUID"];
                string pnpId = (string)objMO["PNPDeviceID"];
                bool phyAdapter = (bool)objMO["PhysicalAdapter"];
                if (phyAdapter && pnpId != null)
                {
                    pnpId = pnpId.ToUpper();
                    if (face.Id == gid)
                    {
                        if (pnpId.Contains("NET") || pnpId.Contains("SUN_VBOXNETFLTMP") || pnpId.Contains("VWIFIMP_SAP") || pnpId.Contains( "VWIFIMP"))
                            return true;
                    }
                }
            }
            return false;

        }

        /// <summary>
        /// Goes through physical adapters whose PNP id contains neither NET nor SUN_VBOXNETFLTMP
        /// and opens each adapter's class registry subkey. Where PnPCapabilities exists and is not
        /// "16", it writes "16" and then disables and re-enables the device through WMI. An adapter
        /// whose key cannot be opened is skipped, and disable and enable errors are logged
        /// separately.
        /// </summary>
        public static void EnableShutdownPower()
        {

            string deviceID = null;
            ManagementClass nc = new ManagementClass("Win32_NetworkAdapter");
            ManagementObjectCollection adapters = nc.GetInstances();
            foreach (ManagementObject objMO in adapters)
            {
                bool phyAdapter = (bool)objMO["PhysicalAdapter"];
                if (phyAdapter)
                {
                    string pnpId = (string)objMO["PNPDeviceID"];
                    if (pnpId != null)
                        pnpId = pnpId.ToUpper();
                    // Adapters with a null PNP id are skipped.
                    if (pnpId != null && !pnpId.Contains("NET") && !pnpId.Contains("SUN_VBOXNETFLTMP"))
                    {
                        deviceID = (string)objMO["DeviceID"];

                        RegistryKey key = null;
                        // The driver class subkey is the device index padded to four digits. Example:
                        // DeviceID "7" becomes subkey "0007".
                        bool ret = OpenRegistryKeyForManagerNic(deviceID.PadLeft(4, '0'), out key);
                        if (ret == false)
                        {
                            Logger.Instance.Debug("OpenRegistryKeyForManagerNic failed or not exsist");
                            continue;
                        }

                        ret = IsShutdownPowerDisabled(key);
                        if (ret == true)
                        {
                            SetPnpCapabilityRegitry(key);

                            try
                            {
                                objMO.InvokeMethod("Disable", null);
                            }
                            catch (Exception e)
                            {
                                Logger.Instance.Error(e.Message + e.StackTrace);
                            }

                            try
                            {
                                objMO.InvokeMethod("Enable", null);
                            }
                            catch (Exception e)
                            {
                                Logger.Instance.Error(e.Message + e.StackTrace);
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Opens REGISTRY_PATH plus deviceId under HKLM for writing; an exception or a missing
        /// subkey gives false with key null.
        /// </summary>
        private static bool OpenRegistryKeyForManagerNic(string deviceId, out RegistryKey key)
        {
            key = null;
            Logger.Instance.Debug("open subkey:" + REGISTRY_PATH + deviceId);

            try
            {
                key = Registry.LocalMachine.OpenSubKey(REGISTRY_PATH + deviceId, true);
            }
            catch
            {
                return false;
            }
            if (key == null)
                return false;
            return true;
        }

        /// <summary>
        /// Returns true when PnPCapabilities exists and its string form is not "16", leaving key
        /// open for SetPnpCapabilityRegitry to write and close. On false the key is already closed
        /// here, so the caller must not use it.
        /// </summary>
        private static bool IsShutdownPowerDisabled(RegistryKey key)
        {
            string[] valueNames = key.GetValueNames();

            string pnpCapabilities = null;
            foreach (string valueName in valueNames)
            {
                if (valueName == "PnPCapabilities")
                {
                    pnpCapabilities = valueName;
                    break;
                }
            }

            if (pnpCapabilities == null)
            {
                Logger.Instance.Debug("PnPCapabilities key doesnot exsist");
                key.Close();
                return false;
            }

            // The value is compared as text, so a DWORD 16 reads as "16".
            string value = key.GetValue(pnpCapabilities).ToString();
            if (value != "16")
                return true;

            key.Close();
            return false;
        }

        private static bool SetPnpCapabilityRegitry(RegistryKey key)
        {
            try
            {
                // Stores the value as a DWORD; the key is closed on both success and failure.
                key.SetValue("PnPCapabilities", "16", RegistryValueKind.DWord);
                key.Close();
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e.Message);
                key.Close();
                return false;
            }

            return true;
        }
        #endregion PnpCapabilities
    }
}
