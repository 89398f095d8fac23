using System;
using System.Runtime.InteropServices;

namespace SolreTix
{
    /// <summary>
    /// The wlanapi.dll hosted network functions that WlanController calls. Each returns a Win32
    /// error code, 0 on success; WlanFreeMemory frees what the query functions return.
    /// </summary>
    public static class WlanApi
    {
        [DllImport("wlanapi.dll")]
        public static extern UInt32 WlanOpenHandle(UInt32 dwClientVersion, IntPtr pReserved,
            out UInt32 pdwNegotiatedVersion, ref IntPtr ClientHandle);

        [DllImport("wlanapi.dll")]
        public static extern UInt32 WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);

        [DllImport("wlanapi.dll")]
        public static extern UInt32 WlanHostedNetworkInitSettings(IntPtr hClientHandle,
            out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        public static extern UInt32 WlanHostedNetworkSetProperty(IntPtr hClientHandle,
            WLAN_HOSTED_NETWORK_OPCODE OpCode, UInt32 dwDataSize, IntPtr pvData,
            out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        /// <summary>
        /// The key goes as ANSI bytes; dwKeyLength counts its terminating NUL for a passphrase.
        /// </summary>
        [DllImport("wlanapi.dll")]
        public static extern UInt32 WlanHostedNetworkSetSecondaryKey(IntPtr hClientHandle,
            UInt32 dwKeyLength, [MarshalAs(UnmanagedType.LPStr)] string pucKeyData,
            bool bIsPassPhrase, bool bPersistent,
            out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        public static extern UInt32 WlanHostedNetworkForceStart(IntPtr hClientHandle,
            out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        public static extern UInt32 WlanHostedNetworkForceStop(IntPtr hClientHandle,
            out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        public static extern UInt32 WlanHostedNetworkQueryStatus(IntPtr hClientHandle,
            out IntPtr ppWlanHostedNetworkStatus, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        public static extern UInt32 WlanHostedNetworkQueryProperty(IntPtr hClientHandle,
            WLAN_HOSTED_NETWORK_OPCODE OpCode, out UInt32 pdwDataSize, out IntPtr ppvData,
            out WLAN_OPCODE_VALUE_TYPE pWlanOpcodeValueType, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        public static extern void WlanFreeMemory(IntPtr pMemory);
    }

    /// <summary>
    /// Native layout: the 6-byte BSSID is followed by 2 bytes of padding before the phy type.
    /// Only the first peer is marshalled.
    /// </summary>
    public struct WLAN_HOSTED_NETWORK_STATUS
    {
        public WLAN_HOSTED_NETWORK_STATE HostedNetworkState;
        public Guid IPDeviceID;
        public DOT11_MAC_ADDRESS wlanHostedNetworkBSSID;
        public UInt32 dot11PhyType;
        public UInt32 ulChannelFrequency;
        public UInt32 dwNumberOfPeers;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public WLAN_HOSTED_NETWORK_PEER_STATE[] PeerList;
    }

    public class WlanStatus
    {
        private WLAN_HOSTED_NETWORK_STATUS _status;
        public WlanStatus(WLAN_HOSTED_NETWORK_STATUS status)
        {
            this._status = status;
        }

        /// <summary>
        /// The hosted network's MAC as upper-case hex without separators, e.g. "0A1B2C3D4E5F";
        /// empty while the hosted network is not active.
        /// </summary>
        public string BSSID
        {
            get
            {
                byte[] mac = _status.wlanHostedNetworkBSSID.ucDot11MacAddress;
                if (_status.HostedNetworkState != WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_active || mac == null)
                {
                    return "";
                }
                return BitConverter.ToString(mac).Replace("-", "").ToUpper();
            }
        }

        /// <summary>
        /// The adapter of the hosted network, as NetworkInterface.Id names it on Windows.
        /// </summary>
        public Guid deviceGuid
        {
            get { return _status.IPDeviceID; }
        }
    }
}
