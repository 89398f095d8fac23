/*
 * Holds the fixed part of a DHCP message as public fields whose sizes and order match the wire
 * layout, 236 bytes in all. DhcpParser fills it from a buffer, DhcpConstructor writes it back
 * field by field, and ToString renders it for logging using two static byte-formatting helpers.
 */
using System;
using System.Net;
using System.Text;

namespace SolriTor.SimpleDhcp
{
    class DhcpHeader
    {
        public const int SNAME_LENGTH = 64;
        public const int HEADER_LEN = 252;

        public byte op;            /* 0: Message opcode/type */
        public byte htype;         /* 1: Hardware addr type (net/if_types.h) */
        public byte hlen;          /* 2: Hardware addr length */
        public byte hops;          /* 3: Number of relay agent hops from client */

        public byte[] xid = new byte[4];           /* 4: Transaction ID */
        public byte[] secs = new byte[2];          /* 8: Seconds since client started looking */
        public byte[] flags = new byte[2];          /* 10: Flag bits */
        public byte[] ciaddr = new byte[4];        /* 12: Client IP address (if already in use) */
        public byte[] yiaddr = new byte[4];        /* 16: Client IP address */
        public byte[] siaddr = new byte[4];        /* 20: IP address of next server to talk to */
        public byte[] giaddr = new byte[4];        /* 24: DHCP relay agent IP address */
        public byte[] chaddr = new byte[16];       /* 28: Client hardware address */
        public byte[] sname = new byte[SNAME_LENGTH];        /* 44: Server name */
        public byte[] file = new byte[128];        /* 108: Boot filename */
                                              /* 236: End of structure; */

        public static string Bytes2HexString(byte[] octets, string delimiter)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte o in octets)
            {
                sb.AppendFormat("{0:x}{1:s}", o, delimiter);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Decodes the bytes before the first zero as UTF-8, so {0x61, 0x62, 0x00, ...} gives "ab".
        /// A zero in the first byte gives "not given", and an array with no zero is decoded whole.
        /// </summary>
        public static string Bytes2UTF8String(byte[] octets)
        {
            int idx = Array.FindIndex(octets, x => x == '\0');
            if (0 == idx)
            {
                return "not given";
            }

            if (-1 == idx)
            {
                idx = octets.Length;
            }

            byte[] tmp = new byte[idx];
            Array.Copy(octets, tmp, tmp.Length);
            return Encoding.UTF8.GetString(tmp);
        }

        public override string ToString()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("Message type:{0:d}\r\n", op);
                sb.AppendFormat("Hardward type:{0:d}\r\n", htype);
                sb.AppendFormat("Hardward length:{0:d}\r\n", hlen);
                sb.AppendFormat("Hops:{0:d}\r\n", hops);

                sb.AppendFormat("Transaction ID:{0:d}\r\n", Bytes2HexString(xid, " "));
                sb.AppendFormat("Seconds elapsed:{0:d}\r\n", Bytes2HexString(secs, " "));
                sb.AppendFormat("Bootp flags:{0:d}\r\n", Bytes2HexString(flags, " "));

                // IPAddress accepts only 4- or 16-byte arrays. Any other length throws, and the
                // catch below then turns the whole dump into an empty string.
                IPAddress ip = new IPAddress(ciaddr);
                sb.AppendFormat("Client IP address:{0:s}\r\n", ip.ToString());
                ip = new IPAddress(yiaddr);
                sb.AppendFormat("Your(client) IP address:{0:s}\r\n", ip.ToString());
                ip = new IPAddress(siaddr);
                sb.AppendFormat("Next server IP address:{0:s}\r\n", ip.ToString());
                ip = new IPAddress(giaddr);
                sb.AppendFormat("Reply agent IP address:{0:s}\r\n", ip.ToString());

                sb.AppendFormat("Client Mac address: {0:s}\r\n", Bytes2HexString(chaddr, ":"));
                sb.AppendFormat("Server host name:{0:s}\r\n", Bytes2UTF8String(sname));
                sb.AppendFormat("Boot file name:{0:s}\r\n", Bytes2UTF8String(file));

                return sb.ToString();
            }
            catch (Exception e)
            {
                Logger.Instance.Error("DhcpHeader ToString Error: " + e.Message);
                return "";
            }
        }
    }
}
