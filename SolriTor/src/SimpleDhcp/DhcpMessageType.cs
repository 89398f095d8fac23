/*
 * DHCP message types, numbered from DISCOVER at 1 through RELEASE at 7.
 */
namespace SolriTor.SimpleDhcp
{
    public enum DhcpMessageType
	{
        DISCOVER = 1,
        OFFER,
        REQUEST,
        DECLINE,
        ACK,
        NAK,
        RELEASE
	}
}
