using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using SolriTor;
using SolriTor.SimpleDhcp;
using Xunit;

namespace Security.Tests
{
    [Collection("SolriTor")]
    public class SolriTorSimpleDhcpTests
    {
        /// <summary>
        /// The address configured as the server's host; requests name it as the server identifier
        /// (option 54).
        /// </summary>
        private static readonly byte[] Host = { 127, 0, 0, 1 };

        /// <summary>A BOOTREQUEST of 300 bytes: header, magic cookie, then the given options and END.</summary>
        private static byte[] Packet(byte op, byte[] mac, params byte[][] options)
        {
            // Holds the 236-byte fixed header, the 4-byte cookie at 236 and options from 240, with
            // zeros as padding after END.
            byte[] p = new byte[300];
            p[0] = op;
            // Hardware type 1 is Ethernet, and the next byte is the length of the address copied
            // in at offset 28.
            p[1] = 1;
            p[2] = (byte)mac.Length;
            // Fills the transaction-id field at offset 4.
            new byte[] { 0x12, 0x34, 0x56, 0x78 }.CopyTo(p, 4);
            mac.CopyTo(p, 28);
            DhcpPacket.MAGIC_COOKIE.CopyTo(p, 236);
            // Each option array is copied as is, so callers pass whole code, length, value
            // entries.
            int i = 240;
            foreach (byte[] o in options)
            {
                o.CopyTo(p, i);
                i += o.Length;
            }
            // END goes after the last option. With Type plus two Options, i is 240 + 3 + 6 + 6 =
            // 255, well inside 300.
            p[i] = 255;
            return p;
        }

        private static byte[] Type(DhcpMessageType t)
        {
            return new byte[] { 53, 1, (byte)t };
        }

        /// <summary>
        /// A four-byte address option, such as 50 (requested address) or 54 (server identifier).
        /// </summary>
        private static byte[] Option(byte code, byte[] ip)
        {
            return new byte[] { code, 4, ip[0], ip[1], ip[2], ip[3] };
        }

        private static readonly byte[] MacA = { 0x02, 0x00, 0x00, 0x00, 0x00, 0x0a };

        private static DhcpProtocol Protocol()
        {
            DhcpProtocol protocol = new DhcpProtocol();
            protocol.Config.SetHost("127.0.0.1");
            protocol.Config.SetSubnetMask("255.255.255.0");
            return protocol;
        }

        // The service's one worker is static; wait until a run left by an earlier start has ended.
        private static void WaitDhcpIdle()
        {
            // Reads the private static _service field by reflection, so the field name here must
            // match the class.
            BackgroundWorker worker = (BackgroundWorker)typeof(SimpleDhcpService)
                .GetField("_service", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Waits up to 500 × 100 ms, about 50 seconds, then fails if the worker is still busy
            // rather than starting over a running one.
            for (int i = 0; i < 500 && worker.IsBusy; i++)
            {
                Thread.Sleep(100);
            }
            Assert.False(worker.IsBusy);
        }

        /// <summary>
        /// Each of up to 50 tries resends the packet to port 67 and waits for one datagram. With
        /// the caller's 200 ms receive timeout this covers about 10 seconds while the server comes
        /// up, and null means nothing arrived.
        /// </summary>
        private static byte[] Exchange(UdpClient client, byte[] packet)
        {
            IPEndPoint server = new IPEndPoint(IPAddress.Loopback, 67);
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            for (int i = 0; i < 50; i++)
            {
                client.Send(packet, packet.Length, server);
                try
                {
                    return client.Receive(ref from);
                }
                catch (SocketException)
                {
                }
            }
            return null;
        }

        [Fact]
        public void Discover_gets_an_offer_and_request_an_ack_on_loopback()
        {
            // Stops any service left running and waits for its worker, so StartService begins from
            // idle.
            DhcpService.StopService();
            WaitDhcpIdle();
            DhcpConfig config = new DhcpConfig();
            config.listenon = "127.0.0.1";
            Assert.True(DhcpService.StartService(config));
            try
            {
                using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    client.Client.ReceiveTimeout = 200;
                    byte[] offer = Exchange(client, Packet(1, MacA, Type(DhcpMessageType.DISCOVER)));
                    Assert.NotNull(offer);
                    // Op 2 is BOOTREPLY.
                    Assert.Equal(2, offer[0]);
                    Assert.Equal((byte)DhcpMessageType.OFFER, DhcpPacket.Parse(offer).MessageType());
                    byte[] offered = new byte[4];
                    // yiaddr, the offered address, sits at offset 16.
                    Array.Copy(offer, 16, offered, 0, 4);
                    Assert.Equal(new byte[] { 127, 0, 0 }, new[] { offered[0], offered[1], offered[2] });
                    Assert.InRange(offered[3], 5, 254);

                    byte[] ack = Exchange(client, Packet(1, MacA, Type(DhcpMessageType.REQUEST),
                        Option(50, offered), Option(54, Host)));
                    Assert.NotNull(ack);
                    DhcpPacket reply = DhcpPacket.Parse(ack);
                    Assert.Equal((byte)DhcpMessageType.ACK, reply.MessageType());
                    Assert.Equal(offered, reply.header.yiaddr);
                }
            }
            finally
            {
                DhcpService.StopService();
                WaitDhcpIdle();
            }
        }

        [Fact]
        public void The_running_service_recycles_an_expired_lease_and_offers_its_address_again()
        {
            DhcpService.StopService();
            WaitDhcpIdle();
            DhcpConfig config = new DhcpConfig();
            config.listenon = "127.0.0.1";
            SimpleDhcpService service = (SimpleDhcpService)typeof(DhcpService)
                .GetField("_service", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            DhcpProtocol protocol = (DhcpProtocol)typeof(SimpleDhcpService)
                .GetField("_protocol", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
            Assert.True(DhcpService.StartService(config));
            try
            {
                Assert.True(protocol.RecycleTimer.Enabled);
                Assert.Equal(DhcpConfigure.DEFAULT_RECYCLE_INTERVAL, protocol.RecycleTimer.Interval);
                byte[] a = protocol.Process(Packet(1, MacA, Type(DhcpMessageType.DISCOVER))).header.yiaddr;
                byte[] macB = { 0x02, 0x00, 0x00, 0x00, 0x00, 0x0b };
                Assert.NotEqual(a, protocol.Process(Packet(1, macB, Type(DhcpMessageType.DISCOVER))).header.yiaddr);

                // The interval is compared with Timer.Interval above, so it is in milliseconds;
                // dividing by 1000 gives seconds, and integer division drops any remainder.
                protocol.Recycle(DateTime.Now.AddSeconds(DhcpConfigure.DEFAULT_RECYCLE_INTERVAL / 1000));
                byte[] macC = { 0x02, 0x00, 0x00, 0x00, 0x00, 0x0c };
                Assert.Equal(a, protocol.Process(Packet(1, macC, Type(DhcpMessageType.DISCOVER))).header.yiaddr);
            }
            finally
            {
                DhcpService.StopService();
                WaitDhcpIdle();
            }
            // Checked after finally, so it holds only once StopService has run.
            Assert.False(protocol.RecycleTimer.Enabled);
        }

        [Fact]
        public void Requests_it_cannot_grant_get_a_nak_or_no_reply()
        {
            DhcpProtocol protocol = Protocol();
            byte[] offered = protocol.Process(Packet(1, MacA, Type(DhcpMessageType.DISCOVER))).header.yiaddr;

            byte[] elsewhere = { 10, 9, 8, 7 };
            DhcpPacket otherSubnet = protocol.Process(Packet(1, MacA, Type(DhcpMessageType.REQUEST), Option(50, elsewhere)));
            Assert.Equal((byte)DhcpMessageType.NAK, otherSubnet.MessageType());

            // One above the offered host byte; the byte cast keeps it different from the offer
            // even when it wraps.
            byte[] notOffered = { 127, 0, 0, (byte)(offered[3] + 1) };
            DhcpPacket mismatch = protocol.Process(Packet(1, MacA, Type(DhcpMessageType.REQUEST), Option(50, notOffered)));
            Assert.Equal((byte)DhcpMessageType.NAK, mismatch.MessageType());

            Assert.Null(protocol.Process(Packet(1, MacA, Type(DhcpMessageType.REQUEST), Option(50, offered), Option(54, new byte[] { 127, 0, 0, 2 }))));
        }

        [Fact]
        public void Replies_and_short_packets_are_dropped()
        {
            DhcpProtocol protocol = Protocol();
            Assert.Null(protocol.Process(Packet(2, MacA, Type(DhcpMessageType.DISCOVER))));
            byte[] shortPacket = new byte[255];
            // Only the length differs from a valid DISCOVER, since the first 255 bytes are copied
            // unchanged.
            Array.Copy(Packet(1, MacA, Type(DhcpMessageType.DISCOVER)), shortPacket, shortPacket.Length);
            Assert.Null(protocol.Process(shortPacket));
        }

        [Fact]
        public void Different_hardware_addresses_get_different_offers()
        {
            DhcpProtocol protocol = Protocol();
            // 01:23:45:67:89:ab and 12:34:56:78:9a:0b read alike when each byte is printed without padding.
            byte[] a = protocol.Process(Packet(1, new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xab }, Type(DhcpMessageType.DISCOVER))).header.yiaddr;
            byte[] b = protocol.Process(Packet(1, new byte[] { 0x12, 0x34, 0x56, 0x78, 0x9a, 0x0b }, Type(DhcpMessageType.DISCOVER))).header.yiaddr;
            // Only the last byte is compared, because both offers share the 127.0.0 prefix.
            Assert.NotEqual(a[3], b[3]);
        }

        [Fact]
        public void A_client_offered_another_address_frees_the_first()
        {
            DhcpProtocol protocol = Protocol();
            byte[] first = protocol.Process(Packet(1, MacA, Type(DhcpMessageType.DISCOVER))).header.yiaddr;
            byte[] wanted = { 127, 0, 0, (byte)(first[3] + 2) };
            Assert.Equal(wanted, protocol.Process(Packet(1, MacA, Type(DhcpMessageType.DISCOVER), Option(50, wanted))).header.yiaddr);

            byte[] macB = { 0x02, 0x00, 0x00, 0x00, 0x00, 0x0b };
            // A new client is offered the first address, so it was released rather than still held
            // for MacA.
            Assert.Equal(first, protocol.Process(Packet(1, macB, Type(DhcpMessageType.DISCOVER))).header.yiaddr);
        }
    }
}
