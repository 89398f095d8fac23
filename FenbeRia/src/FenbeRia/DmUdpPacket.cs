using System;
using System.Net;

namespace FenbeRia
{
    /// <summary>
    /// Kinds of packet on the LAN discovery port (UDP 21346).
    /// </summary>
    public enum UDPPacketType : byte
    {
        Probe = 1,
        Response = 2,
        Command = 3,
    }

    /// <summary>
    /// A discovery packet: one type byte, then the body (a DmWlanUser as JSON, or for Command a
    /// DmPacketHeader followed by JSON). The type byte keeps it apart from a control packet,
    /// whose first byte is that of DmCtrlPacket.MAGIC.
    /// </summary>
    public class DmUdpPacket
    {
        public DmUdpPacket(byte type, byte[] body)
        {
            Type = type;
            Body = body;
        }

        public DmUdpPacket(byte[] buffer, int length)
        {
            Type = buffer[0];
            Body = new byte[length - 1];
            Buffer.BlockCopy(buffer, 1, Body, 0, length - 1);
        }

        public byte Type { get; private set; }

        public byte[] Body { get; private set; }

        public byte[] GetBytes()
        {
            byte[] bytes = new byte[Body.Length + 1];
            bytes[0] = Type;
            Buffer.BlockCopy(Body, 0, bytes, 1, Body.Length);
            return bytes;
        }
    }

    /// <summary>
    /// A control packet on the discovery port: the big-endian MAGIC, then its data.
    /// </summary>
    public class DmCtrlPacket
    {
        public const int MAGIC = 0x33892014;

        public byte[] Data { get; private set; }

        /// <summary>
        /// Returns null when the buffer does not start with MAGIC.
        /// </summary>
        public static DmCtrlPacket Parse(byte[] buffer)
        {
            if (buffer == null || buffer.Length < 4 || IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 0)) != MAGIC)
            {
                return null;
            }
            DmCtrlPacket packet = new DmCtrlPacket();
            packet.Data = new byte[buffer.Length - 4];
            Buffer.BlockCopy(buffer, 4, packet.Data, 0, packet.Data.Length);
            return packet;
        }
    }
}
