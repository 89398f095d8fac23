using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SolriTor
{
    /// <summary>
    /// The adapters and their unicast addresses, as the IP Helper API lists them, read through
    /// NetworkInterface (which is built on that API on Windows).
    /// </summary>
    public static class IpHlpApi
    {
        public enum FAMILY
        {
            AF_INET = 2
        }

        /// <summary>
        /// A default value stands for no adapter: no name and no addresses.
        /// </summary>
        public struct IP_ADAPTER_ADDRESSES
        {
            public string FriendlyName;
            internal List<IPAddress> UnicastAddresses;
        }

        public static IList<IP_ADAPTER_ADDRESSES> GetIPAdapters(FAMILY family)
        {
            AddressFamily af = family == FAMILY.AF_INET ? AddressFamily.InterNetwork : AddressFamily.Unspecified;
            List<IP_ADAPTER_ADDRESSES> adapters = new List<IP_ADAPTER_ADDRESSES>();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                IP_ADAPTER_ADDRESSES adapter = new IP_ADAPTER_ADDRESSES();
                adapter.FriendlyName = ni.Name;
                adapter.UnicastAddresses = new List<IPAddress>();
                foreach (UnicastIPAddressInformation uni in ni.GetIPProperties().UnicastAddresses)
                {
                    if (uni.Address.AddressFamily == af)
                    {
                        adapter.UnicastAddresses.Add(uni.Address);
                    }
                }
                adapters.Add(adapter);
            }
            return adapters;
        }

        public static IList<IPAddress> GetUnicastIPAddresses(IP_ADAPTER_ADDRESSES adapter)
        {
            return adapter.UnicastAddresses ?? new List<IPAddress>();
        }
    }
}
