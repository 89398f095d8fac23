/*
 * Declares BOOTP operation codes and DHCP option codes, with PAD as 0 and END as 255, for encoding
 * and decoding DHCP messages.
 */
using System;
namespace SolriTor.SimpleDhcp
{
    public enum BootOpType
    {
        REQUEST = 1,
        REPLY = 2
    }

    public enum OptionType : byte
    {
        PAD = 0,
        SUBNET_MASK = 1,
        ROUTER = 3,
        DNS = 6,
        REQUEST_IP_ADDRESS = 50,
        IP_ADDRESS_LEASE_TIME = 51,
        DHCP_MESSAGE_TYPE = 53,
        SERVER_IDENTIFIER = 54,
        END = Byte.MaxValue
    }
}
