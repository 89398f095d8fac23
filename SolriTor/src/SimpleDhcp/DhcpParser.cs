/*
 * Reads a DHCP message from a byte buffer with a cursor that only moves forward: the fixed header,
 * then four magic bytes, then code-length-value options until END or the end of the buffer. Parse
 * returns null for a short buffer, a wrong magic value or any exception along the way.
 */
using System.Collections.Generic;
using System;

namespace SolriTor.SimpleDhcp
{
    class DhcpParser
    {
        private byte[] data;
        private int idx;

        public DhcpParser(byte[] buffer)
        {
            // A null buffer throws NullReferenceException, which DhcpPacket.Parse turns into null.
            if (buffer == null)
            { throw new NullReferenceException("input parmeter is null."); }
            data = buffer;
            idx = 0;
        }

        /// <summary>
        /// Returns null and leaves idx unchanged when fewer than count bytes remain. Callers that
        /// index the result, such as ParseHeader, then throw, and Parse catches that.
        /// </summary>
        protected byte[] Forward(int count)
        {
            if ((idx + count) > data.Length)
            {
                return null;
            }
            byte[] ret = new byte[count];
            Array.Copy(data, idx, ret, 0, count);
            idx += count;
            return ret;
        }

        protected DhcpHeader ParseHeader()
        {
            return new DhcpHeader
            {
                op = Forward(1)[0],
                htype = Forward(1)[0],
                hlen = Forward(1)[0],
                hops = Forward(1)[0],
                xid = Forward(4),
                secs = Forward(2),
                flags = Forward(2),
                ciaddr = Forward(4),
                yiaddr = Forward(4),
                siaddr = Forward(4),
                giaddr = Forward(4),
                chaddr = Forward(16),
                sname = Forward(DhcpHeader.SNAME_LENGTH),
                file = Forward(128),
            };
        }

        protected bool IsEnd()
        {
            return idx >= data.Length;
        }

        /// <summary>
        /// For each option, reads the code, then the length and value. PAD moves on to the next
        /// byte, END stops, and a repeated code keeps its first occurrence. For example, a code
        /// byte, a length byte of 2 and two value bytes make one option with a 2-byte value and
        /// move the cursor 4 bytes. If fewer than len bytes remain, value is null, which the
        /// DhcpPacket readers treat as absent.
        /// </summary>
        protected Dictionary<byte, DhcpOption> ParseOptions()
        {
            Dictionary<byte, DhcpOption> ret = new Dictionary<byte, DhcpOption>();
            while (!IsEnd())
            {
                DhcpOption option = new DhcpOption();
                option.code = Forward(1)[0];
                if ((byte)OptionType.PAD == option.code)
                {
                    continue;
                }

                if ((byte)OptionType.END == option.code)
                {
                    break;
                }

                option.len = Forward(1)[0];
                option.value = Forward(option.len);
                if (false == ret.ContainsKey(option.code))
                {
                    ret.Add(option.code, option);
                }
            }

            return ret;
        }

        protected byte[] ParseMagic()
        {
            return Forward(4);
        }

        protected bool IsRightMagic(byte[] magic)
        {
            if (null == magic || magic.Length != DhcpPacket.MAGIC_COOKIE.Length)
            {
                return false;
            }

            for (int i = 0; i < DhcpPacket.MAGIC_COOKIE.Length; i++)
            {
                if (magic[i] != DhcpPacket.MAGIC_COOKIE[i])
                {
                    return false;
                }
            }

            return true;
        }

        public DhcpPacket Parse()
        {
            // The header (236 bytes) plus the magic (4 bytes) is 240 bytes. A buffer of at least
            // 256 bytes therefore always holds both, and only the options can run short.
            if (data.Length < 256)
            {
                return null;
            }

            try
            {
                DhcpPacket packet = new DhcpPacket();
                packet.header = ParseHeader();
                packet.magic = ParseMagic();
                if (false == IsRightMagic(packet.magic))
                {
                    return null;
                }
                packet.options = ParseOptions();
                return packet;
            }
            catch (Exception e)
            {
                Console.Write("Parse dhcp packet error: " + e.Message);
                return null;
            }
        }
    }
}
