/*
 * Small helpers for network identifiers and adapter diagnostics. GuidWrapper.Parse turns any
 * string into a Guid without throwing. NetworkAdapter gathers four views of one adapter and
 * renders them as a multi-line text dump for logging.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Net.NetworkInformation;

namespace SolriTor
{
    public class GuidWrapper
    {
        /// <summary>
        /// Null and malformed input both give Guid.Empty, so a failed parse and a missing value
        /// look the same to callers.
        /// </summary>
        public static Guid Parse(String s)
        {
            if (s == null)
                return Guid.Empty;
            try
            {
                return new Guid(s);
            }
            catch
            {
                return Guid.Empty;
            }
        }

    }

    /// <summary>
    /// Holds the connection, its properties, its sharing configuration and the matching
    /// NetworkInterface for one adapter. Any of them may be null.
    /// </summary>
    public class NetworkAdapter
    {
        public NETCONLib.INetConnection iConn;
        public NETCONLib.INetConnectionProps iProps;
        public NETCONLib.INetSharingConfiguration iConfig;
        public System.Net.NetworkInformation.NetworkInterface nwInterface;

        /// <summary>
        /// Concatenates the four dumps in a fixed order: properties, interface, sharing settings,
        /// connection. Each helper writes a "null ..." line for a missing part, so a partly filled
        /// adapter still prints.
        /// </summary>
        public String String()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(INetConnectionPropsToString(iProps));
            sb.Append(NetWorkInterfaceToString(nwInterface));
            sb.Append(INetSharingConfigurationToString(iConfig));
            sb.Append(INetConnectionToString(iConn));
            return sb.ToString();
        }

        public static String INetConnectionToString(NETCONLib.INetConnection iNc)
        {
            StringBuilder sb = new StringBuilder();
            Guid guid;
            if (iNc == null)
            {
                sb.Append("null INetConnection\n");
            }
            else
            {
                // Prints the connection's UI object class id under the label NetConnectionId.
                iNc.GetUiObjectClassId(out guid);
                sb.AppendFormat("NetConnectionId: {0:s}\n", guid.ToString());
            }
            return sb.ToString();
        }

        public static String INetConnectionPropsToString(NETCONLib.INetConnectionProps iProps)
        {
            StringBuilder sb = new StringBuilder();
            if (iProps == null)
            {
                sb.Append("null INetConnectionProps\n");
            }
            else
            {
                // Every line ends with "\n", so each property appears on its own line in the dump.
                sb.AppendFormat("Name: {0:s}\n", iProps.Name.ToString());
                sb.AppendFormat("DeviceName: {0:s}\n", iProps.DeviceName.ToString());
                sb.AppendFormat("Adapter Guid: {0:s}\n", iProps.Guid.ToString());
                sb.AppendFormat("MediaType: {0:s}\n", iProps.MediaType.ToString());
                sb.AppendFormat("Status: {0:s}\n", iProps.Status.ToString());
                sb.AppendFormat("Characteristics: {0:s}\n", iProps.Characteristics.ToString());
            }
            return sb.ToString();
        }

        public static String INetSharingConfigurationToString(NETCONLib.INetSharingConfiguration iConfig)
        {
            StringBuilder sb = new StringBuilder();
            if (iConfig == null)
            {
                sb.Append("null INetSharingConfiguration\n");
            }
            else
            {
                sb.AppendFormat("SharingConnectionType: {0:s}\n", iConfig.SharingConnectionType.ToString());
                sb.AppendFormat("Sharing: {0:s}\n", iConfig.SharingEnabled.ToString());
                sb.AppendFormat("InternetFirewallEnabled: {0:s}\n", iConfig.InternetFirewallEnabled.ToString());
            }
            return sb.ToString();
        }

        public static String NetWorkInterfaceToString(NetworkInterface ni)
        {
            StringBuilder sb = new StringBuilder();
            if (ni == null)
            {
                sb.Append("null NetworkInterface\n");
            }
            else
            {
                sb.AppendFormat("Description : {0:s}\n", ni.Description);
                sb.AppendFormat("NetworkInterfaceType : {0:s}\n", ni.NetworkInterfaceType.ToString());
                sb.AppendFormat("OperationalStatus : {0:s}\n", ni.OperationalStatus.ToString());
            }
            return sb.ToString();
        }
    }
}
