/*
 * Declares managed copies of the native WLAN API structures and enums that WlanController passes
 * to and reads from the hosted-network calls. Struct field order and the MarshalAs size constants
 * set the native memory layout, and enum ordinals have to match the native values, because many
 * are implicit counts from zero. DEVICE_STATUS, a separate four-value enum, is declared in the
 * SolriTor namespace.
 */
using System;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using SolriTor;

namespace SolreTix
{
    #region 数据结构声明

    /// WLANAPI返回的错误码
    public enum WLANAPI_ERROR_CODE : UInt32
    {
        /// <summary>
        /// Only success is named here; WlanController compares return codes against 0 directly.
        /// </summary>
        ERROR_SUCCESS = 0
    }

    public struct NDIS_OBJECT_HEADER
    {
        public Byte Type;
        public Byte Revision;
        public UInt16 Size;
    }
    public struct DOT11_MAC_ADDRESS
    {

        /// <summary>
        /// Marshaled as an inline 6-byte array, the length of a MAC address.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]

        public Byte[] ucDot11MacAddress;
    }
    /// <summary>
    /// The values start at 1, not 0.
    /// </summary>
    public enum DOT11_BSS_TYPE : int
    {
        dot11_BSS_type_infrastructure = 1,
        dot11_BSS_type_independent = 2,
        dot11_BSS_type_any = 3
    }
    public struct DOT11_SSID
    {
        public const Int32 DOT11_SSID_MAX_LENGTH = 32; /* 32 octets, described in 7.3.2.1 */

        /// <summary>
        /// Gives the number of valid bytes in ucSSID, while ucSSID itself is always marshaled as
        /// the full fixed-length array.
        /// </summary>
        public UInt32 uSSIDLength;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = DOT11_SSID_MAX_LENGTH)]

        public byte[] ucSSID;
    }
    public struct DOT11_BSSID_LIST
    {
        private NDIS_OBJECT_HEADER Header;

        public UInt32 uNumOfEntries;

        public UInt32 uTotalNumOfEntries;

        /// <summary>
        /// Only one entry is marshaled inline, while uNumOfEntries holds the number of entries in
        /// the native list.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public DOT11_MAC_ADDRESS[] BSSIDs;
    }

    public enum WLAN_CONNECTION_MODE : int
    {
        wlan_connection_mode_profile,
        wlan_connection_mode_temporary_profile,
        wlan_connection_mode_discovery_secure,
        wlan_connection_mode_discovery_unsecure,
        wlan_connection_mode_auto,
        wlan_connection_mode_invalid
    }

    public enum WLAN_NOTIFICATION_SOURCE : uint
    {
        None = 0x00000000,
        /// <summary>
        /// These values are flags, and All covers the low 16 bits.
        /// </summary>
        All = 0x0000FFFF,
        ACM = 0x00000008,
        MSM = 0x00000010,
        Security = 0x00000020,
        IHV = 0x00000040
    }

    /// <summary>
    /// The ordinals run from 0 and must keep this order.
    /// </summary>
    public enum WLAN_HOSTED_NETWORK_STATE : int
    {
        wlan_hosted_network_unavailable,
        wlan_hosted_network_idle,
        wlan_hosted_network_active
    }

    public enum WLAN_OPCODE_VALUE_TYPE : int
    {
        wlan_opcode_value_type_query_only,
        wlan_opcode_value_type_set_by_group_policy,
        wlan_opcode_value_type_set_by_user,
        wlan_opcode_value_type_invalid
    }
    /// <summary>
    /// The start method returns these ordinals as an int, so inserting or reordering members would
    /// change the values callers receive.
    /// </summary>
    public enum WLAN_HOSTED_NETWORK_REASON : int
    {
        wlan_hosted_network_reason_success,
        wlan_hosted_network_reason_unspecified,
        wlan_hosted_network_reason_bad_parameters,
        wlan_hosted_network_reason_service_shutting_down,
        wlan_hosted_network_reason_insufficient_resources,
        wlan_hosted_network_reason_elevation_required,
        wlan_hosted_network_reason_read_only,
        wlan_hosted_network_reason_persistence_failed,
        wlan_hosted_network_reason_crypt_error,
        wlan_hosted_network_reason_impersonation,
        wlan_hosted_network_reason_stop_before_start,
        wlan_hosted_network_reason_interface_available,
        wlan_hosted_network_reason_interface_unavailable,
        wlan_hosted_network_reason_miniport_stopped,
        wlan_hosted_network_reason_miniport_started,
        wlan_hosted_network_reason_incompatible_connection_started,
        wlan_hosted_network_reason_incompatible_connection_stopped,
        wlan_hosted_network_reason_user_action,
        wlan_hosted_network_reason_client_abort,
        wlan_hosted_network_reason_ap_start_failed,
        wlan_hosted_network_reason_peer_arrived,
        wlan_hosted_network_reason_peer_departed,
        wlan_hosted_network_reason_peer_timeout,
        wlan_hosted_network_reason_gp_denied,
        wlan_hosted_network_reason_service_unavailable,
        wlan_hosted_network_reason_device_change,
        wlan_hosted_network_reason_properties_change,
        wlan_hosted_network_reason_virtual_station_blocking_use,
        wlan_hosted_network_reason_service_available_on_virtual_station
    }

    /// <summary>
    /// The field order is the SSID (36 bytes) and then the peer count, which marshals to the 40
    /// bytes used in SetProperty.
    /// </summary>
    public struct WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS
    {
        public DOT11_SSID hostedNetworkSSID;
        public UInt32 dwMaxNumberOfPeers;
    }

    public enum WLAN_HOSTED_NETWORK_PEER_AUTH_STATE : int
    {
        wlan_hosted_network_peer_state_invalid,
        wlan_hosted_network_peer_state_authenticated
    }
    /// <summary>
    /// The fields are private, so this struct only gives the layout of a peer entry.
    /// </summary>
    public struct WLAN_HOSTED_NETWORK_PEER_STATE
    {
        private DOT11_MAC_ADDRESS PeerMacAddress;
        private WLAN_HOSTED_NETWORK_PEER_AUTH_STATE PeerAuthState;
    }

    /// <summary>
    /// The ordinals run 0 to 3. WlanController uses connection_settings (0) and enable (3).
    /// </summary>
    public enum WLAN_HOSTED_NETWORK_OPCODE : int
    {
        wlan_hosted_network_opcode_connection_settings,
        wlan_hosted_network_opcode_security_settings,
        wlan_hosted_network_opcode_station_profile,
        wlan_hosted_network_opcode_enable
    }

    #endregion
}

namespace SolriTor
{
    /// <summary>
    /// Four device states with ordinals 0 to 3 in the order listed.
    /// </summary>
    public enum DEVICE_STATUS : int
    {
        ENABLED,
        DISABLED,
        UNKNOWN,
        NONE
    }
}
