/*
 * Holds the standard DHCP server and client UDP ports and the unspecified IPv4 address.
 */
using System.Net;

namespace SolriTor.SimpleDhcp
{
    class Constants
    {
        public const int DHCP_SERVER_PORT = 67;
        public const int DHCP_CLIENT_PORT = 68;
        public static readonly IPAddress IP_NONE = IPAddress.Parse("0.0.0.0");
    }
}
