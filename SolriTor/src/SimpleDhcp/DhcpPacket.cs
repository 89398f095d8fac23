/*
 * Models a DHCP message as a header, the magic bytes and options keyed by code, so each option
 * code appears at most once. Reader methods pull values out of the options with length checks, and
 * the Add methods build options for a reply. The static Parse and Construct hand off to DhcpParser
 * and DhcpConstructor and turn any exception into null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime;

namespace SolriTor.SimpleDhcp
{
    class DhcpPacket
    {
        public DhcpHeader header;
        public byte[] magic;
        public Dictionary<byte, DhcpOption> options;
        /// <summary>
        /// The parser rejects a buffer whose bytes after the header differ from these four, and the
        /// constructor writes them. The magic field is filled only by parsing.
        /// </summary>
        public static byte[] MAGIC_COOKIE = { 99, 130, 83, 99 };

        public DhcpPacket()
        {
            header = new DhcpHeader();
            options = new Dictionary<byte, DhcpOption>();
            magic = new byte[4];
        }

        public string HardwareAddress()
        {
            string s = "";
            // Bounded by both hlen and the 16-byte field, so a bogus hlen cannot overrun; each
            // byte prints as two hex digits, so different addresses give different keys.
            for (int i = 0; i < header.hlen && i < header.chaddr.Length; i++)
            {
                s += String.Format("{0:x2}", header.chaddr[i]);
            }
            return s;
        }

        /// <summary>
        /// Returns the option's own stored array, not a copy, and only when it is exactly four
        /// bytes long; a missing or mis-sized option gives null. ServerId and LeaseTime follow the
        /// same rule.
        /// </summary>
        public byte[] RequestedIp()
        {
            if (true == options.ContainsKey((byte)OptionType.REQUEST_IP_ADDRESS))
            {
                if (null != options[(byte)OptionType.REQUEST_IP_ADDRESS].value && 4 == options[(byte)OptionType.REQUEST_IP_ADDRESS].value.Length)
                {
                    return options[(byte)OptionType.REQUEST_IP_ADDRESS].value;
                }
            }
            return null;
        }

        public byte[] ServerId()
        {
            if (true == options.ContainsKey((byte)OptionType.SERVER_IDENTIFIER))
            {
                if (null != options[(byte)OptionType.SERVER_IDENTIFIER].value && 4 == options[(byte)OptionType.SERVER_IDENTIFIER].value.Length)
                {
                    return options[(byte)OptionType.SERVER_IDENTIFIER].value;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first value byte, or 0 when the option is missing or empty, so 0 means no
        /// message type was given.
        /// </summary>
        public byte MessageType()
        {
            if (true == options.ContainsKey((byte)OptionType.DHCP_MESSAGE_TYPE))
            {
                if (null != options[(byte)OptionType.DHCP_MESSAGE_TYPE].value && 0 < options[(byte)OptionType.DHCP_MESSAGE_TYPE].value.Length)
                {
                    return options[(byte)OptionType.DHCP_MESSAGE_TYPE].value[0];
                }
            }
            return 0;
        }

        public byte[] LeaseTime()
        {
            if (true == options.ContainsKey((byte)OptionType.IP_ADDRESS_LEASE_TIME))
            {
                if (null != options[(byte)OptionType.IP_ADDRESS_LEASE_TIME].value && 4 == options[(byte)OptionType.IP_ADDRESS_LEASE_TIME].value.Length)
                {
                    return options[(byte)OptionType.IP_ADDRESS_LEASE_TIME].value;
                }
            }
            return null;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException when the code is already present, so each Add
        /// method can succeed only once per packet. A second AddDns call, for example, throws
        /// rather than adding a second DNS option.
        /// </summary>
        private void AddOption(DhcpOption option)
        {
            if (null == options)
            {
                options = new Dictionary<byte, DhcpOption>();
            }

            options.Add(option.code, option);
        }

        /// <summary>
        /// END is stored with no length or value. The constructor stops at it, so options
        /// enumerated after it are not written.
        /// </summary>
        public void AddEndOption()
        {
            DhcpOption option = new DhcpOption();
            option.code = (byte)OptionType.END;
            AddOption(option);
        }

        public void AddMessageType(DhcpMessageType type)
        {
            DhcpOption option = new DhcpOption();
            option.code = (byte)OptionType.DHCP_MESSAGE_TYPE;
            option.len = 1;
            option.value = new byte[] { (byte)type };
            AddOption(option);
        }

        /// <summary>
        /// The caller's array is stored as the value, so later changes to it show up in the packet.
        /// The length byte is the array length cast to byte.
        /// </summary>
        public void AddSubnetMask(byte[] ip)
        {
            DhcpOption option = new DhcpOption();
            option.code = (byte)OptionType.SUBNET_MASK;
            option.len = (byte)ip.Length;
            option.value = ip;
            AddOption(option);
        }

        public void AddDns(byte[] ip)
        {
            DhcpOption option = new DhcpOption();
            option.code = (byte)OptionType.DNS;
            option.len = (byte)ip.Length;
            option.value = ip;
            AddOption(option);
        }

        public void AddServerIdentifier(byte[] ip)
        {
            DhcpOption option = new DhcpOption();
            option.code = (byte)OptionType.SERVER_IDENTIFIER;
            option.len = (byte)ip.Length;
            option.value = ip;
            AddOption(option);
        }

        public void AddLeaseTime(byte[] octets)
        {
            DhcpOption option = new DhcpOption();
            option.code = (byte)OptionType.IP_ADDRESS_LEASE_TIME;
            option.len = (byte)octets.Length;
            option.value = octets;
            AddOption(option);
        }

        public void AddRouter(byte[] octets)
        {
            DhcpOption option = new DhcpOption();
            option.code = (byte)OptionType.ROUTER;
            option.len = (byte)octets.Length;
            option.value = octets;
            AddOption(option);
        }

        /// <summary>
        /// Any exception, including the parser's on a null buffer, becomes null, so null means the
        /// input could not be parsed.
        /// </summary>
        public static DhcpPacket Parse(byte[] buf)
        {
            try
            {
                DhcpParser parser = new DhcpParser(buf);
                return parser.Parse();
            }
            catch
            {
                return null;
            }
        }

        public static byte[] Construct(DhcpPacket packet)
        {
            try
            {
                DhcpConstructor constructor = new DhcpConstructor(packet);
                return constructor.Construct();
            }
            catch
            {
                return null;
            }
        }

        public override string ToString()
        {
            try
            {
                StringBuilder sb = new StringBuilder("Dhcp Packet:\r\n");
                if (null != header)
                {
                    sb.Append(header.ToString());
                }
                sb.Append("DHCP magic\r\n");

                // A null options dictionary ends the dump after the header.
                if (null == options)
                {
                    return sb.ToString();
                }

                foreach (DhcpOption o in options.Values)
                {
                    sb.Append(o.ToString());
                }
                return sb.ToString();
            }
            catch (Exception e)
            {
                Logger.Instance.Error("DhcpPacket ToString Error: " + e.Message);
                return "";
            }
        }
    }
}
