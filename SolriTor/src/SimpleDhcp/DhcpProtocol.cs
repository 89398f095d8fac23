/*
 * A small DHCP server's decision logic. Process parses a raw datagram and rejects anything that is
 * not a BOOTREQUEST, then Reply dispatches on the message type. DISCOVER and REQUEST pick a host
 * index in AddressCache and build an OFFER, ACK or NAK packet, while DECLINE and RELEASE only free
 * the client's binding. Every leased address is Config.Host with its last octet replaced by the
 * index, so only the fourth octet varies. Cache access from Process and from the timer-driven
 * Recycle both happen under lock(this). A null return means nothing should be sent.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;

namespace SolriTor.SimpleDhcp
{
    class DhcpProtocol
    {
        public DhcpConfigure Config { get; private set; }

        private AddressCache _cache = new AddressCache();
        /// <summary>
        /// Only configured by the owner; its Elapsed handler is expected to call Recycle with the
        /// signal time.
        /// </summary>
        private System.Timers.Timer _recycleTimer = new System.Timers.Timer();
        public System.Timers.Timer RecycleTimer { get { return _recycleTimer; } }

        public DhcpProtocol()
        {
            Config = new DhcpConfigure();
        }

        /// <summary>
        /// Runs on the timer thread, so it takes the same lock as Process. Errors are logged so one
        /// bad pass does not stop later ones.
        /// </summary>
        public void Recycle(DateTime now)
        {
            lock (this)
            {
                try
                {
                    _cache.Recycle(now);
                }
                catch (Exception e)
                {
                    Logger.Instance.Error("ElapsedEventHandler error: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Choice order: the first requested address that is free for this client. Failing that,
        /// the client's existing cache entry. Failing that, any free index. An index of
        /// INVALID_INDEX means no OFFER is sent.
        /// </summary>
        private DhcpPacket Discover(DhcpPacket packet)
        {
            string haStr = packet.HardwareAddress();

            int idx = 0;
            
            var validRequestedIps = GetValidRequestedIp(packet);
            if (validRequestedIps.Count < 1)
            {
                if (!_cache.Exist(haStr, out idx))
                {
                    idx = _cache.GetFree();
                }
            }
            else
            {
                // Resetting to INVALID_INDEX marks "no requested address was usable" for the
                // fallback check below.
                idx = AddressPool.INVALID_INDEX;
                foreach (var ip in validRequestedIps)
                {
                    // Only the last octet is used as the pool index; the earlier octets already
                    // passed the subnet check.
                    if (_cache.IsFree(ip[3], haStr))
                    {
                        idx = ip[3];
                        break;
                    }
                }

                if (idx == AddressPool.INVALID_INDEX && !_cache.Exist(haStr, out idx))
                {
                    idx = _cache.GetFree();
                }
            }
            
            if (idx == AddressPool.INVALID_INDEX)
            {
                Logger.Instance.Error("can't offer ip.");
                return null;
            }

            // Records the tentative binding so a later REQUEST from the same hardware address
            // finds it through Exist.
            _cache.Offer(haStr, idx);
            
            return Offer(packet, GenAddress(idx));
        }

        private bool IsUnknownAddress(byte[] ip)
        {
            // A first or last octet of zero means "not set", as in the all-zero ciaddr of a client
            // with no address yet.
            return (ip[0] == 0 || ip[3] == 0);
        }

        private byte[] GenAddress(int idx)
        {
            var address = new byte[4];
            Config.Host.CopyTo(address, 0);
            address[3] = (byte)idx;
            return address;
        }

        private bool IsSameSubnet(byte[] ip)
        {
            var subnetMask = Config.SubnetMask;
            var host = Config.Host;

            for (int i = 0; i < ip.Length; i++)
            {
                byte ipSubnet = (byte)(ip[i] & subnetMask[i]);
                byte hostSubnet = (byte)(host[i] & subnetMask[i]);
                if (ipSubnet != hostSubnet)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Requested-IP option first, then ciaddr, and that order sets the callers' preference.
        /// Both may be the same address.
        /// </summary>
        private List<byte[]> GetValidRequestedIp(DhcpPacket packet)
        {
            var ips = new List<byte[]>();

            var requestIp = packet.RequestedIp();
            if (requestIp != null && IsSameSubnet(requestIp))
            {
                ips.Add(requestIp);
            }
            
            if (!IsUnknownAddress(packet.header.ciaddr) && IsSameSubnet(packet.header.ciaddr))
            {
                ips.Add(packet.header.ciaddr);
            }

            return ips;
        }

        /// <summary>
        /// Two null arrays compare as unequal here.
        /// </summary>
        public static bool BytesEqual(byte[] x, byte[] y)
        {
            if (x == null || y == null)
            {
                return false;
            }

            if (x.Length != y.Length)
            {
                return false;
            }

            for (int i = 0; i < x.Length; i++)
            {
                if (x[i] != y[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A REQUEST naming another server means the client took someone else's offer, so our offer
        /// is released and nothing is sent. A client already cached must request exactly its cached
        /// index or is released and NAKed. A new client gets the first requested address free for
        /// it.
        /// </summary>
        private DhcpPacket Request(DhcpPacket packet)
        {
            var haStr = packet.HardwareAddress();

            int idx = AddressPool.INVALID_INDEX;

            var serverIp = packet.ServerId();
            if (serverIp != null && !BytesEqual(serverIp, Config.Host))
            {
                Logger.Instance.Info("packet not request to local server.");
                Release(packet);
                return null;
            }

            var validRequestedIps = GetValidRequestedIp(packet);
            if (validRequestedIps.Count < 1)
            {
                Logger.Instance.Info("packet has no valid(same subnet) requested ip.");
                return Nak(packet);
            }

            if (_cache.Exist(haStr, out idx))
            {
                var cachedIp = validRequestedIps.Find(ip => ip[3] == idx);
                if (cachedIp == null)
                {
                    Release(packet);
                    Logger.Instance.Info("packet requested ip not equal to cached ip.");
                    return Nak(packet);
                }              
            }
            else
            {
                idx = AddressPool.INVALID_INDEX;
                foreach (var ip in validRequestedIps)
                {
                    if (_cache.IsFree(ip[3], haStr))
                    {
                        idx = ip[3];
                        break;
                    }
                }
            }
         
            if (idx == AddressPool.INVALID_INDEX)
            {
                Logger.Instance.Info("can't allocated requested ip.");
                return Nak(packet);
            }

            // Turns the offer, or a free index, into a lease for this hardware address before the
            // ACK is built.
            _cache.Allocate(haStr, idx);

            return Ack(packet, GenAddress(idx));
        }

        private void Decline(DhcpPacket packet)
        {
            Release(packet);
        }

        /// <summary>
        /// Bindings are keyed by hardware address only, so the addresses in the packet are ignored.
        /// </summary>
        private void Release(DhcpPacket packet)
        {
            var haStr = packet.HardwareAddress();

            _cache.Release(haStr);

            return;
        }

        private int GetAddressIndex(byte[] octets)
        {
            return octets[3];
        }

        private DhcpPacket Offer(DhcpPacket packet, byte[] yiaddr)
        {

            var rPacket = new DhcpPacket();

            CreateHeader(rPacket.header, packet.header, yiaddr);

            rPacket.AddMessageType(DhcpMessageType.OFFER);

            AddLeaseTimeOption(rPacket, packet);

            rPacket.AddServerIdentifier(Config.Host);

            AddDnsOption(rPacket);

            rPacket.AddSubnetMask(Config.SubnetMask);
            rPacket.AddRouter(Config.Host);

            return rPacket;
        }

        /// <summary>
        /// xid and chaddr are copied so the client can match the reply to its request.
        /// </summary>
        private void CreateHeader(DhcpHeader dest, DhcpHeader src, byte[] yiaddr)
        {
            dest.htype = src.htype;
            dest.hlen = src.hlen;
            dest.op = (byte)BootOpType.REPLY;
            dest.xid = src.xid;
            dest.yiaddr = yiaddr;
            dest.chaddr = src.chaddr;

            dest.sname = Config.HostName;
        }

        /// <summary>
        /// Packs each 4-byte DNS address end to end: two servers give 8 bytes, and none gives an
        /// empty option value.
        /// </summary>
        private void AddDnsOption(DhcpPacket packet)
        {
            var dnsServers = Config.DnsCollection();
            var bytes = new byte[dnsServers.Count * 4];
            for (int i = 0; i < dnsServers.Count; i++)
            {
                dnsServers[i].CopyTo(bytes, i * 4);
            }
            packet.AddDns(bytes);
        }

        /// <summary>
        /// Echoes the client's requested lease time unchanged. Otherwise it converts the default to
        /// network byte order first, since BitConverter uses machine order; 3600 becomes 00 00 0E
        /// 10.
        /// </summary>
        private void AddLeaseTimeOption(DhcpPacket dest, DhcpPacket src)
        {
            var leaseTime = src.LeaseTime();
            if (leaseTime != null)
            {
                dest.AddLeaseTime(leaseTime);
            }
            else
            {
                int netLeaseTime = IPAddress.HostToNetworkOrder((int)DhcpConfigure.DEFAULT_LEASE_TIME);
                dest.AddLeaseTime(BitConverter.GetBytes(netLeaseTime));
            }
        }

        private DhcpPacket Ack(DhcpPacket packet, byte[] yiaddr)
        {
            var rPacket = new DhcpPacket();

            CreateHeader(rPacket.header, packet.header, yiaddr);

            rPacket.AddMessageType(DhcpMessageType.ACK);

            AddLeaseTimeOption(rPacket, packet);

            AddDnsOption(rPacket);

            rPacket.AddSubnetMask(Config.SubnetMask);
            rPacket.AddRouter(Config.Host);

            rPacket.AddServerIdentifier(Config.Host);

            return rPacket;
        }

        /// <summary>
        /// A NAK carries an all-zero yiaddr and only the message-type option.
        /// </summary>
        private DhcpPacket Nak(DhcpPacket packet)
        {
            var rPacket = new DhcpPacket();

            CreateHeader(rPacket.header, packet.header, new byte[]{0, 0, 0, 0});

            rPacket.AddMessageType(DhcpMessageType.NAK);

            return rPacket;
        }

        private DhcpPacket Reply(DhcpPacket packet)
        {
            byte msgtype = packet.MessageType();
            if (msgtype == (byte)DhcpMessageType.DISCOVER)
            {
                return Discover(packet);
            }
            else if (msgtype == (byte)DhcpMessageType.REQUEST)
            {
                return Request(packet);
            }
            else if (msgtype == (byte)DhcpMessageType.DECLINE)
            {
                Decline(packet);
            }
            else if (msgtype == (byte)DhcpMessageType.RELEASE)
            {
                Release(packet);
            }

            // DECLINE and RELEASE get no answer, and neither do unknown types.
            return null;
        }

        public DhcpPacket Process(Byte[] data)
        {
            DhcpPacket packet = DhcpPacket.Parse(data);
            if (packet == null)
            {
                Logger.Instance.Error("packet parse error");
                return null;
            }

            // Replies from other servers (BOOTREPLY) are ignored.
            if (packet.header.op != (byte)BootOpType.REQUEST)
            {
                Logger.Instance.Error("wrong request type");
                return null;
            }

            Logger.Instance.Info(
                        String.Format("receive dhcp packet: \n{0}",
                        packet.ToString()));

            try
            {
                lock (this)
                {
                    return Reply(packet);
                }

            }
            catch (Exception e)
            {
                // Any failure while handling a packet drops just that packet; the listener keeps
                // running.
                Logger.Instance.Error("DhcpProtocol Process Error: " + e.Message);
            }

            return null;
        }
    }
}
