using System;
using System.Net;

namespace FenbeRia
{
    /// <summary>
    /// Command types of the LAN TCP protocol that are named in code.
    /// </summary>
    public enum DmTcpCmdType
    {
        TCP_CMD_LOGIN_REQUEST = 5,
        DM_CMD_HANDSHAKE = 10,
    }

    /// <summary>
    /// Operations of the USER protocol, as DmUserMsg maps them to ADD, DELETE and UPDATE.
    /// </summary>
    public enum DmUserProtocolOperation
    {
        OP_ADD = 1,
        OP_REMOVE = 2,
        OP_CHANGE = 3,
    }

    /// <summary>
    /// The fixed header in front of every LAN packet, TCP and UDP. Layout, big-endian:
    /// CmdType (1 byte), LastCmd (1), TransactionId (4), DataLen (4), IpAddr (4).
    /// </summary>
    public class DmPacketHeader
    {
        public const int HEADER_SIZE = 14;

        public byte CmdType { get; set; }

        public byte LastCmd { get; set; }

        public int TransactionId { get; set; }

        /// <summary>
        /// Length in bytes of the UTF-8 data that follows the header.
        /// </summary>
        public int DataLen { get; set; }

        /// <summary>
        /// IPv4 address with the first octet in the high byte.
        /// </summary>
        public int IpAddr { get; set; }

        public DmPacketHeader()
        {
        }

        /// <summary>
        /// Reads a header from the start of the buffer; the buffer may be longer.
        /// </summary>
        public DmPacketHeader(byte[] buffer)
        {
            CmdType = buffer[0];
            LastCmd = buffer[1];
            TransactionId = ReadInt(buffer, 2);
            DataLen = ReadInt(buffer, 6);
            IpAddr = ReadInt(buffer, 10);
        }

        public byte[] ConvertToBytes()
        {
            byte[] buffer = new byte[HEADER_SIZE];
            buffer[0] = CmdType;
            buffer[1] = LastCmd;
            WriteInt(buffer, 2, TransactionId);
            WriteInt(buffer, 6, DataLen);
            WriteInt(buffer, 10, IpAddr);
            return buffer;
        }

        private static int ReadInt(byte[] buffer, int offset)
        {
            return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, offset));
        }

        private static void WriteInt(byte[] buffer, int offset, int value)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value)), 0, buffer, offset, 4);
        }
    }

    /// <summary>
    /// A packet of the LAN TCP protocol: header, UTF-8 text and the addresses it travels between.
    /// </summary>
    public class DmTcpPacket
    {
        public DmTcpPacket(IPAddress senderIp, IPAddress targetIp, DmPacketHeader header, string metaData)
        {
            SenderIp = senderIp;
            TargetIp = targetIp;
            CommandHeader = header;
            MetaData = metaData;
        }

        public IPAddress SenderIp { get; private set; }

        public IPAddress TargetIp { get; private set; }

        public DmPacketHeader CommandHeader { get; private set; }

        public string MetaData { get; private set; }
    }
}
