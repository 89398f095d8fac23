// Stand-in for the Managed Wifi API (namespace NativeWifi, a wrapper over Windows' wlanapi.dll):
// the members that FenbeRia calls. Without wlanapi nothing is scanned or joined here: a scan
// completes at once and finds no network, an interface is never associated, and connecting or
// storing a profile throws NotSupportedException.
using System;

namespace NativeWifi
{
    public partial class WlanClient
    {
        public partial class WlanInterface
        {
            public delegate void WlanNotificationEventHandler(Wlan.WlanNotificationData notifyData);

            public event WlanNotificationEventHandler WlanNotification;

            public void Scan()
            {
                Wlan.WlanNotificationData data = new Wlan.WlanNotificationData();
                data.notificationSource = Wlan.WlanNotificationSource.ACM;
                data.notificationCode = (int)Wlan.WlanNotificationCodeAcm.ScanComplete;
                WlanNotification?.Invoke(data);
            }

            public Wlan.WlanAvailableNetwork[] GetAvailableNetworkList(int flags)
            {
                return new Wlan.WlanAvailableNetwork[0];
            }

            /// <summary>
            /// Throws, as for an interface that is not associated.
            /// </summary>
            public Wlan.WlanConnectionAttributes CurrentConnection
            {
                get { throw new InvalidOperationException("The interface is not connected."); }
            }

            public void Disconnect()
            {
            }

            public void Connect(Wlan.WlanConnectionMode mode, Wlan.Dot11BssType bssType, string profile)
            {
                throw new NotSupportedException("wlanapi is not available");
            }

            public bool ConnectSynchronously(Wlan.WlanConnectionMode mode, Wlan.Dot11BssType bssType, string profile, int timeout)
            {
                throw new NotSupportedException("wlanapi is not available");
            }

            public void SetProfile(Wlan.WlanProfileFlags flags, string profileXml, bool overwrite)
            {
                throw new NotSupportedException("wlanapi is not available");
            }
        }
    }

    public static partial class Wlan
    {
        public enum WlanNotificationSource
        {
            ACM,
        }

        public enum WlanNotificationCodeAcm
        {
            ScanComplete,
            ConnectionAttemptFail,
        }

        /// <summary>
        /// A failure reason, read as an int from a notification's data.
        /// </summary>
        public enum WlanReasonCode
        {
        }

        public enum Dot11AuthAlgorithm
        {
            WPA_PSK,
            RSNA_PSK,
        }

        public enum Dot11CipherAlgorithm
        {
            WEP,
            TKIP,
            CCMP,
        }

        public enum WlanConnectionMode
        {
            Profile,
            TemporaryProfile,
        }

        public enum Dot11BssType
        {
            Any,
        }

        public enum WlanProfileFlags
        {
            AllUser,
        }

        public struct WlanNotificationData
        {
            public WlanNotificationSource notificationSource;
            public int notificationCode;
            public IntPtr dataPtr;
        }

        public struct Dot11Ssid
        {
            public uint SSIDLength;
            public byte[] SSID;
        }

        public struct WlanAvailableNetwork
        {
            public Dot11Ssid dot11Ssid;
            public bool securityEnabled;
            public Dot11AuthAlgorithm dot11DefaultAuthAlgorithm;
            public Dot11CipherAlgorithm dot11DefaultCipherAlgorithm;
        }

        public struct WlanAssociationAttributes
        {
            public Dot11Ssid dot11Ssid;
        }

        public struct WlanConnectionAttributes
        {
            public WlanAssociationAttributes wlanAssociationAttributes;
        }
    }
}
