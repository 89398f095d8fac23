/*
 * Turns a DhcpPacket into a wire buffer. Construct appends the header fields in order, then the
 * four magic bytes, then the options, all into one growing byte list that is copied out at the
 * end. The list is never cleared, so each instance is meant for a single Construct call.
 */
using System.Collections.Generic;
using System;

namespace SolriTor.SimpleDhcp
{
    class DhcpConstructor
    {
        private DhcpPacket packet;
        private List<byte> data;

        public DhcpConstructor(DhcpPacket dhcpPacket)
        {
            if (dhcpPacket == null)
            { throw new ArgumentNullException("input parameter is null."); }
            packet = dhcpPacket;
            data = new List<byte>();
        }

        /// <summary>
        /// count is not used; the whole array is appended. Each field's output size is therefore
        /// its array's length, e.g. the 64-byte sname array gives 64 bytes.
        /// </summary>
        protected void Forward(byte[] bytes, int count)
        {
            this.data.AddRange(bytes);
        }

        protected void ConstructHeader(DhcpHeader hdr)
        {
            if (hdr == null)
                return;

            Forward(new byte[] { hdr.op }, 1);
            Forward(new byte[] { hdr.htype }, 1);
            Forward(new byte[] { hdr.hlen }, 1);
            Forward(new byte[] { hdr.hops }, 1);
            Forward(hdr.xid, 4);
            Forward(hdr.secs, 2);
            Forward(hdr.flags, 2);
            Forward(hdr.ciaddr, 4);
            Forward(hdr.yiaddr, 4);
            Forward(hdr.siaddr, 4);
            Forward(hdr.giaddr, 4);
            Forward(hdr.chaddr, 16);
            Forward(hdr.sname, DhcpHeader.SNAME_LENGTH);
            Forward(hdr.file, 128);
        }

        protected void ConstructMagic()
        {
            Forward(DhcpPacket.MAGIC_COOKIE, 4);
        }

        /// <summary>
        /// Writes options in the dictionary's enumeration order as code, length and value. PAD is
        /// written as its code alone, and END is written and ends the output. If no END was met,
        /// one is appended, so a null or empty dictionary gives the single END byte.
        /// </summary>
        protected void ConstructOptions(Dictionary<byte, DhcpOption> options)
        {
            if (options == null || options.Count < 1)
            {
                Forward(new byte[] { (byte)OptionType.END }, 1);
                return;
            }
            bool found = false;
            foreach (DhcpOption option in options.Values)
            {
                Forward(new byte[] { option.code }, 1);

                if (option.code == (byte)OptionType.PAD)
                    continue;
                if (option.code == (byte)OptionType.END)
                {
                    found = true;
                    break;
                }

                Forward(new byte[] { option.len }, 1);
                Forward(option.value, option.len);
            }

            if (!found)
                Forward(new byte[] { (byte)OptionType.END }, 1);
        }

        public byte[] Construct()
        {
            try
            {
                ConstructHeader(packet.header);
                ConstructMagic();
                ConstructOptions(packet.options);
                byte[] ret = new byte[data.Count];
                data.CopyTo(ret);
                return ret;
            }
            catch (Exception e)
            {
                Console.Write("Parse dhcp packet error: " + e.Message);
                return null;
            }
        }
    }
}
