/*
 * Recomputes the status of the Wi-Fi, wired and mobile adapters each time NetworkStatus reports an
 * availability change. It compares those statuses with the ones saved last time and raises
 * OnDmNiEvent for each transition. Open takes the baseline snapshot and subscribes. Close
 * unsubscribes and records whether a link was up, which IsNeedRepairWhenResume later compares with
 * the present. The saved statuses are read and written under a lock on the instance, and events
 * are raised after that lock is released.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace FenbeRia
{
    /// <summary>
    /// Kinds of network event: a link of the Wi-Fi (WLAN), wired (LAN) or mobile adapter
    /// started or stopped, or the Wi-Fi adapter itself appeared (WlanOn) or went away (WlanLost).
    /// </summary>
    public enum DmNiType
    {
        WLAN,
        LAN,
        MOBILE,
        WlanLost,
        WlanOn,
    }

    /// <summary>
    /// Adapter status: NORMAL (up with an address), DISCONNECTED (present, no link), TRANSITION
    /// (coming up, or no address yet), DISABLED, NOT_ACTIVE (no such adapter); in events also
    /// STARTED (a link came up).
    /// </summary>
    public enum DmNiStatus
    {
        STARTED,
        NOT_ACTIVE,
        NORMAL,
        DISCONNECTED,
        TRANSITION,
        DISABLED,
    }

    /// <summary>
    /// Watches the machine's network adapters through NetworkStatus and reports changes of the
    /// Wi-Fi, wired and mobile links as DmNi events (singleton).
    /// </summary>
    public class DmNiEventManager
    {
        private static readonly DmNiEventManager instance = new DmNiEventManager();

        // Best first: the status of a kind of adapter is the best of its adapters.
        private static readonly DmNiStatus[] Rank = { DmNiStatus.NORMAL, DmNiStatus.DISCONNECTED, DmNiStatus.TRANSITION, DmNiStatus.DISABLED, DmNiStatus.NOT_ACTIVE };

        public delegate void DmNiEventDelegate(DmNiType type, DmNiStatus status, object var);

        /// <summary>
        /// Handlers run on the thread that raised AvailabilityChanged, and the third argument is
        /// always null.
        /// </summary>
        public event DmNiEventDelegate OnDmNiEvent;

        private DmNiStatus lastWifi = DmNiStatus.NOT_ACTIVE;
        private DmNiStatus lastEthernet = DmNiStatus.NOT_ACTIVE;
        private DmNiStatus lastMobile = DmNiStatus.NOT_ACTIVE;
        private bool opened = false;
        /// <summary>
        /// Only Close writes this field and Open never clears it, so it keeps the state from the
        /// most recent Close.
        /// </summary>
        private bool connectedWhenClosed = false;

        public static DmNiEventManager Instance
        {
            get { return instance; }
        }

        public DmNiStatus WifiStatus
        {
            get { return GetStatus(NetworkInterfaceType.Wireless80211); }
        }

        public DmNiStatus EthernetStatus
        {
            get { return GetStatus(NetworkInterfaceType.Ethernet); }
        }

        /// <summary>
        /// Whether WMI answers a query; the hosted network and ICS are driven through it.
        /// </summary>
        public bool WmiRunning
        {
            get
            {
                try
                {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
                    {
                        searcher.Get().Dispose();
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Instance.Info("WMI not available: " + ex.Message);
                    return false;
                }
            }
        }

        public void Open()
        {
            lock (this)
            {
                // A repeated Open returns early, so the handler is never subscribed twice and each
                // change is not reported twice.
                if (opened)
                {
                    return;
                }
                // The snapshot is the baseline for the first change. Without it, every link
                // already up would be compared with the initial NOT_ACTIVE and reported as WlanOn
                // or STARTED.
                lastWifi = WifiStatus;
                lastEthernet = EthernetStatus;
                lastMobile = GetStatus(NetworkInterfaceType.Wwanpp);
                NetworkStatus.AvailabilityChanged += OnAvailabilityChanged;
                opened = true;
            }
        }

        public void Close()
        {
            lock (this)
            {
                if (!opened)
                {
                    return;
                }
                NetworkStatus.AvailabilityChanged -= OnAvailabilityChanged;
                // Only Wi-Fi and wired count here; a mobile link that is up does not mark the
                // machine as connected.
                connectedWhenClosed = lastWifi == DmNiStatus.NORMAL || lastEthernet == DmNiStatus.NORMAL;
                opened = false;
            }
        }

        /// <summary>
        /// True when a link was up at Close and none is up now.
        /// </summary>
        public bool IsNeedRepairWhenResume()
        {
            // Fresh statuses are used, because the saved fields stop updating once the handler is
            // removed.
            return connectedWhenClosed && WifiStatus != DmNiStatus.NORMAL && EthernetStatus != DmNiStatus.NORMAL;
        }

        private void OnAvailabilityChanged(object sender, NetworkStatusChangedArgs e)
        {
            DmNiStatus wifi, ethernet, mobile, oldWifi, oldEthernet, oldMobile;
            lock (this)
            {
                oldWifi = lastWifi;
                oldEthernet = lastEthernet;
                oldMobile = lastMobile;
                wifi = lastWifi = WifiStatus;
                ethernet = lastEthernet = EthernetStatus;
                mobile = lastMobile = GetStatus(NetworkInterfaceType.Wwanpp);
            }

            // Adapter presence is reported apart from link state. A Wi-Fi adapter going from
            // NOT_ACTIVE to DISCONNECTED raises only WlanOn. One going straight to NORMAL raises
            // WlanOn and then WLAN STARTED.
            if (oldWifi == DmNiStatus.NOT_ACTIVE && wifi != DmNiStatus.NOT_ACTIVE)
            {
                Raise(DmNiType.WlanOn, wifi);
            }
            else if (oldWifi != DmNiStatus.NOT_ACTIVE && wifi == DmNiStatus.NOT_ACTIVE)
            {
                Raise(DmNiType.WlanLost, wifi);
            }
            RaiseLinkChange(DmNiType.WLAN, oldWifi, wifi);
            RaiseLinkChange(DmNiType.LAN, oldEthernet, ethernet);
            RaiseLinkChange(DmNiType.MOBILE, oldMobile, mobile);
        }

        private void RaiseLinkChange(DmNiType type, DmNiStatus oldStatus, DmNiStatus status)
        {
            // Only crossings of NORMAL raise events. TRANSITION to DISCONNECTED raises nothing,
            // and leaving NORMAL for any status is reported as NOT_ACTIVE.
            if (oldStatus != DmNiStatus.NORMAL && status == DmNiStatus.NORMAL)
            {
                Raise(type, DmNiStatus.STARTED);
            }
            else if (oldStatus == DmNiStatus.NORMAL && status != DmNiStatus.NORMAL)
            {
                Raise(type, DmNiStatus.NOT_ACTIVE);
            }
        }

        private void Raise(DmNiType type, DmNiStatus status)
        {
            Logger.Instance.Info(string.Format("Network event {0} {1}", type, status));
            if (OnDmNiEvent != null)
            {
                OnDmNiEvent(type, status, null);
            }
        }

        private static DmNiStatus GetStatus(NetworkInterfaceType type)
        {
            // The search starts at the last rank, NOT_ACTIVE, so a type with no matching adapter
            // reports NOT_ACTIVE. For example, adapters that are DISCONNECTED (index 1) and NORMAL
            // (index 0) give index 0, which is NORMAL.
            int best = Rank.Length - 1;
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Adapters that VirtualWifi recognises are left out of the ranking for
                // Wireless80211 and for every other type.
                if (nic.NetworkInterfaceType != type || VirtualWifi.IsVirtualWifi(nic))
                {
                    continue;
                }
                // The per-adapter GetStatus returns only NORMAL, TRANSITION, DISCONNECTED or
                // DISABLED, which are all in Rank, so IndexOf never yields -1.
                best = Math.Min(best, Array.IndexOf(Rank, GetStatus(nic)));
            }
            return Rank[best];
        }

        private static DmNiStatus GetStatus(NetworkInterface nic)
        {
            switch (nic.OperationalStatus)
            {
                case OperationalStatus.Up:
                    // An adapter that is Up counts as NORMAL only if it has an IPv4 address
                    // without the DHCP-failure prefix. With only IPv6 addresses, or only prefixed
                    // ones, it stays TRANSITION.
                    foreach (UnicastIPAddressInformation addr in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily == AddressFamily.InterNetwork
                            && !addr.Address.ToString().StartsWith(NetworkManager.DHCPFAILUREPREFIX))
                        {
                            return DmNiStatus.NORMAL;
                        }
                    }
                    return DmNiStatus.TRANSITION;
                case OperationalStatus.Down:
                    return DmNiStatus.DISCONNECTED;
                case OperationalStatus.NotPresent:
                    return DmNiStatus.DISABLED;
                // Other operational states, such as Testing, Dormant or LowerLayerDown, are
                // treated as still coming up.
                default:
                    return DmNiStatus.TRANSITION;
            }
        }
    }
}
