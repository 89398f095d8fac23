// Stand-in for the Managed Wifi API (namespace NativeWifi, a wrapper over Windows' wlanapi.dll):
// the members that SolriTor calls. A WlanClient lists this machine's wireless network
// interfaces; an interface's automatic configuration is kept in memory. The members that
// FenbeRia calls are in NativeWifi.FenbeRia.cs.
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using NETCONLib;

namespace NativeWifi
{
    public partial class WlanClient
    {
        public WlanInterface[] Interfaces
        {
            get
            {
                List<WlanInterface> list = new List<WlanInterface>();
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    {
                        list.Add(new WlanInterface(ni));
                    }
                }
                return list.ToArray();
            }
        }

        public partial class WlanInterface
        {
            // Interface id -> automatic configuration turned off; shared by every client.
            private static readonly HashSet<string> autoconfOff = new HashSet<string>();
            private readonly NetworkInterface ni;

            internal WlanInterface(NetworkInterface ni)
            {
                this.ni = ni;
            }

            public string InterfaceName
            {
                get { return ni.Name; }
            }

            public Guid InterfaceGuid
            {
                get { return NetSharingManagerClass.AdapterGuid(ni.Id); }
            }

            public bool Autoconf
            {
                get { lock (autoconfOff) { return !autoconfOff.Contains(ni.Id); } }
                set { lock (autoconfOff) { if (value) autoconfOff.Remove(ni.Id); else autoconfOff.Add(ni.Id); } }
            }
        }
    }

    public static partial class Wlan
    {
    }
}
