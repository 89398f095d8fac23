/*
 * Turns the framework's NetworkChange notifications into a single AvailabilityChanged event that
 * carries a bitmask of which adapter kinds are currently up. The first subscriber hooks both
 * NetworkChange events, and removing the last subscriber unhooks them. When either event fires,
 * SignalAvailabilityChange rescans every interface through NetworkAvailability and passes the mask
 * to subscribers inside NetworkStatusChangedArgs. The static handler field is the only shared
 * state.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

using NativeWifi;

namespace FenbeRia
{
    public static class NetworkStatus
    {
        /// <summary>
        /// Combined delegate of all subscribers; null means nobody is listening and NetworkChange
        /// is not hooked.
        /// </summary>
        private static NetworkStatusChangedHandler handler = null;

        /* =======================================================
         * AvailabilityChanged: an event that uses the NetworkChange events
         * to receive notifications when network availability or addresses change.
         * =======================================================
         */
        public static event NetworkStatusChangedHandler AvailabilityChanged
        {
            // Both accessors are synchronized, so a null check and the hook or unhook that follows
            // it cannot interleave with another thread's add or remove.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                // Hooking only on the first subscriber attaches the NetworkChange handlers once,
                // however many subscribers join.
                if (handler == null)
                {
                    NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(DoNetworkAvailabilityChanged);
                    NetworkChange.NetworkAddressChanged      += new NetworkAddressChangedEventHandler(DoNetworkAddressChanged);
                }
                handler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                handler -= value;
                // Unhooking works with fresh delegate instances because delegate equality compares
                // target and method, not the instance.
                if (handler == null)
                {
                    NetworkChange.NetworkAvailabilityChanged -= new NetworkAvailabilityChangedEventHandler(DoNetworkAvailabilityChanged);
                    NetworkChange.NetworkAddressChanged      -= new NetworkAddressChangedEventHandler(DoNetworkAddressChanged);
                }
            }
        }


        /* =======================================================
         * NetworkAvailability: the current network availability mask
         * Wirelessly or via a physical cable, plus virtual WiFi.
         * =======================================================
         */
        private static uint NetworkAvailability()
        {
            // With no qualifying adapter, the result stays 0.
            uint availability = 0; // no connectivity

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if ((nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) ||
                    (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet))
                {
                    // check if it's down or in an intermediate state as it gets established
                    if (nic.OperationalStatus == OperationalStatus.Up)
                    {
                        // A virtual WiFi adapter only sets VirtualWifiUp and skips the traffic
                        // check, so it never sets WlanUp.
                        if (VirtualWifi.IsVirtualWifi(nic))
                        {
                            availability |= (uint)NetworkAvailabilityMask.VirtualWifiUp;
                            continue;
                        }

                        IPv4InterfaceStatistics st = nic.GetIPv4Statistics();
                        // An up adapter counts only after it has both received and sent IPv4
                        // bytes; an Ethernet adapter with 0 bytes received leaves LanUp clear.
                        if (st.BytesReceived > 0 && st.BytesSent > 0)
                        {
                            if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                            {
                                availability |= (uint)NetworkAvailabilityMask.WlanUp;
                            }
                            else
                            if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                            {
                                availability |= (uint)NetworkAvailabilityMask.LanUp;
                            }
                        }
                    }
                }
            }
            // For example, an active wireless adapter plus a virtual WiFi adapter gives 0x2 | 0x4
            // = 6.
            return availability;
        }


        /* =======================================================
         * DoNetworkAddressChanged: receives notification from the NetworkChange event
         * that the availability of the network has changed 
         * (physical or wireless connectivity to the local intranet or Internet)
         * =======================================================
         */
        private static void DoNetworkAddressChanged(object sender, EventArgs e)
        {
            // Address and availability changes are treated alike: both trigger a full
            // recomputation of the mask.
            SignalAvailabilityChange(sender);
        }
        private static void DoNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            SignalAvailabilityChange(sender);
        }
        private static void SignalAvailabilityChange(object sender)
        {
            // The interfaces are scanned only when someone is subscribed.
            if (handler != null)
            {
                handler(sender, new NetworkStatusChangedArgs(NetworkAvailability()));
            }
        }
    }

    /// <summary>
    /// Each member is a separate bit, so any combination can be ORed into one value.
    /// </summary>
    public enum NetworkAvailabilityMask : uint
    {
        LanUp = 0x00000001,
        WlanUp = 0x00000002,
        VirtualWifiUp = 0x00000004
    }
}
