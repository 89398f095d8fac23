using System;
using System.Net;
using System.Net.NetworkInformation;

namespace FenbeRia
{
    /// <summary>
    /// Small helpers shared by the LAN protocol, the transfers and the API client.
    /// </summary>
    public static class Utilities
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static bool IsWindowsXp
        {
            get
            {
                return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major == 5;
            }
        }

        public static bool IsAsciiString(string s)
        {
            foreach (char c in s)
            {
                if (c > 127)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The IPv4 address as an int with the first octet in the high byte, as packet headers
        /// carry it.
        /// </summary>
        public static int IPGen(IPAddress ip)
        {
            byte[] bytes = ip.GetAddressBytes();
            return (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
        }

        /// <summary>
        /// The inverse of IPGen, in dotted form.
        /// </summary>
        public static string IpDisGen(int ip)
        {
            return string.Format("{0}.{1}.{2}.{3}", (ip >> 24) & 0xff, (ip >> 16) & 0xff, (ip >> 8) & 0xff, ip & 0xff);
        }

        /// <summary>
        /// Milliseconds since 1970-01-01 UTC.
        /// </summary>
        public static long CurrentTimeMillis()
        {
            return (long)(DateTime.UtcNow - Epoch).TotalMilliseconds;
        }

        /// <summary>
        /// The hardware address of the first network adapter that has one, as 12 upper-case hex
        /// digits; "" when there is none.
        /// </summary>
        public static string GetMacAddress()
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                byte[] mac = nic.GetPhysicalAddress().GetAddressBytes();
                if (mac.Length == 6)
                {
                    return BitConverter.ToString(mac).Replace("-", "");
                }
            }
            return "";
        }

        /// <summary>
        /// The id of this device in the group and in transfer URLs: its MAC address.
        /// </summary>
        public static string GetImei()
        {
            string mac = GetMacAddress();
            return mac != "" ? mac : "000000000000";
        }

        /// <summary>
        /// The MIME type for the file name's extension; "application/octet-stream" when unknown.
        /// </summary>
        public static string GetMimeTypeByName(string fileName)
        {
            return System.Web.MimeMapping.GetMimeMapping(fileName);
        }

        public static string AesEncrypt(string s)
        {
            return Utils.RalteroSecureManager.AESEncrypt(s);
        }

        public static string AesDecrypt(string s)
        {
            return Utils.RalteroSecureManager.AESDecrypt(s);
        }

        /// <summary>
        /// Process names of hotspot sharing programs that hold the hosted network while they
        /// run; the engine neither starts nor stops the hotspot then. None is listed, so
        /// IsOpponentRunning answers false.
        /// </summary>
        private static readonly string[] OpponentProcesses = { };

        public static bool IsOpponentRunning()
        {
            foreach (string name in OpponentProcesses)
            {
                if (System.Diagnostics.Process.GetProcessesByName(name).Length > 0)
                {
                    Logger.Instance.Info("opponent running: " + name);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// False also when the status cannot be read, as when the service is not installed.
        /// </summary>
        public static bool IsServiceRunning(string name)
        {
            try
            {
                using (System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController(name))
                {
                    return sc.Status == System.ServiceProcess.ServiceControllerStatus.Running;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("query service " + name + " failed, " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Starts the service and waits up to 30 s for it to run; false when it does not.
        /// </summary>
        public static bool StartService(string name)
        {
            try
            {
                using (System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController(name))
                {
                    if (sc.Status != System.ServiceProcess.ServiceControllerStatus.Running)
                    {
                        sc.Start();
                        sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("start service " + name + " failed, " + ex.Message);
                return false;
            }
        }

        public static bool IsSolriTorRunning()
        {
            return IsServiceRunning("SolriTor");
        }

        public static bool StartSolriTor()
        {
            return StartService("SolriTor");
        }

        /// <summary>
        /// WMI (service Winmgmt) drives the hosted network and ICS in the service.
        /// </summary>
        public static void StartWmiService()
        {
            StartService("Winmgmt");
        }

        /// <summary>
        /// The folder received files go to when none is set: Raltero in the user's documents,
        /// created when missing.
        /// </summary>
        public static string GetDefaultFileSavePath()
        {
            string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Raltero");
            System.IO.Directory.CreateDirectory(path);
            return path;
        }
    }
}
