using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace FenbeRia
{
    /// <summary>
    /// The IPv4 addresses of this machine (singleton).
    /// </summary>
    public class LocalIpManager
    {
        private static readonly LocalIpManager instance = new LocalIpManager();

        public static LocalIpManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The addresses of the wireless adapters that are up.
        /// </summary>
        public string[] GetLocalWlanIp()
        {
            return GetLocalIps(true);
        }

        /// <summary>
        /// The addresses of all adapters that are up, loopback aside.
        /// </summary>
        public string[] GetLocalLanIp()
        {
            return GetLocalIps(false);
        }

        private string[] GetLocalIps(bool wlanOnly)
        {
            List<string> ips = new List<string>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || (wlanOnly && nic.NetworkInterfaceType != NetworkInterfaceType.Wireless80211))
                {
                    continue;
                }
                foreach (UnicastIPAddressInformation addr in nic.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ips.Add(addr.Address.ToString());
                    }
                }
            }
            return ips.ToArray();
        }

        /// <summary>
        /// The local address the system sends from to reach the remote one; the remote itself
        /// when it is a local address; "0.0.0.0" when there is no route to it.
        /// </summary>
        public string ChooseLocalIpByRemote(string remoteIp)
        {
            try
            {
                using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // Connecting a UDP socket sends nothing; it only picks the route.
                    s.Connect(IPAddress.Parse(remoteIp), 9);
                    return ((IPEndPoint)s.LocalEndPoint).Address.ToString();
                }
            }
            catch (SocketException)
            {
                return IPAddress.Any.ToString();
            }
        }

        public IPAddress ChooseLocalIpByRemote(IPAddress remoteIp)
        {
            return IPAddress.Parse(ChooseLocalIpByRemote(remoteIp.ToString()));
        }
    }
}
