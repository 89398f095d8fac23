using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FenbeRia;
using FenbeRia.ApiClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Holds no state, and every test class here uses it.
    /// </summary>
    static class FenbeRiaNet
    {
        /// <summary>Logger and IniFile, as the engine's start creates them.</summary>
        public static void Init()
        {
            // Creates the logger once per AppDomain; the lock stops two classes starting together
            // from both creating it.
            lock (typeof(Logger))
            {
                if (Logger.Instance == null)
                {
                    Logger.Create();
                }
            }
        }

        /// <summary>
        /// Waits up to 10000 ms for an item and gives null on timeout, so callers can assert
        /// NotNull or compare with an expected value.
        /// </summary>
        public static T Take<T>(BlockingCollection<T> items) where T : class
        {
            T item;
            return items.TryTake(out item, 10000) ? item : null;
        }

        /// <summary>
        /// DataLen is the body's UTF-8 byte count, not its character count: 'Zé' gives 3. Each call
        /// takes the next transaction id, which Reply then overwrites with the request's.
        /// </summary>
        public static DmPacketHeader Header(int cmdType, int lastCmd, string data, IPAddress to)
        {
            DmPacketHeader header = new DmPacketHeader();
            header.CmdType = (byte)cmdType;
            header.LastCmd = (byte)lastCmd;
            header.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
            header.DataLen = Encoding.UTF8.GetByteCount(data);
            header.IpAddr = Utilities.IPGen(to);
            return header;
        }
    }

    /// <summary>
    /// NetworkManager's TCP server on its fixed port for the class, and NetworkManager's own client
    /// joined to it from 127.0.0.1. The server tells its clients apart by IP only, so other
    /// connections come from other loopback addresses.
    /// </summary>
    public class LanTcpFixture : IDisposable
    {
        /// <summary>
        /// The login request from the first join. It stays null until Joined is first called, and
        /// Dispose uses that to decide whether a client must be stopped.
        /// </summary>
        private DmTcpPacket request;

        public LanTcpFixture()
        {
            FenbeRiaNet.Init();
            NetworkManager.Instance.StartTcpListening();
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (Connect("127.0.0.4"))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Binds the local end to the given loopback address on a system-chosen port, so the server
        /// sees that address as the sender.
        /// </summary>
        public static TcpClient Connect(string from)
        {
            TcpClient client = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0));
            client.Connect(IPAddress.Loopback, NetworkManager.TCP_PORT);
            return client;
        }

        /// <summary>Joins as StateWlanJoining does, on first use; gives the login request the server raised.</summary>
        public DmTcpPacket Joined()
        {
            // Locked so that two tests calling at once still join only once; later calls return
            // the same request.
            lock (this)
            {
                if (request == null)
                {
                    BlockingCollection<DmTcpPacket> got = new BlockingCollection<DmTcpPacket>();
                    LoginRequestReceivedEventHandler handler = (s, e) =>
                    {
                        if (e.TcpPacket.SenderIp.Equals(IPAddress.Loopback))
                        {
                            got.Add(e.TcpPacket);
                        }
                    };
                    NetworkManager.Instance.LoginRequestReceived += handler;
                    // Joins the server in this same process, which makes the server raise the
                    // login request.
                    NetworkManager.Instance.JoinWlanGroup(IPAddress.Loopback, NetworkManager.TCP_PORT);
                    request = FenbeRiaNet.Take(got);
                    // Removed right after the take, whether or not a request came.
                    NetworkManager.Instance.LoginRequestReceived -= handler;
                    Assert.NotNull(request);
                }
                return request;
            }
        }

        public void Dispose()
        {
            // Stops NetworkManager's own client only when Joined made one.
            if (request != null)
            {
                NetworkManager.Instance.StopClient();
            }
            // Clients are dropped before the listener stops.
            NetworkManager.Instance.DisconnectClients();
            NetworkManager.Instance.StopTcpListening();
            // Let the listener's worker end, so that a later StartTcpListening runs again.
            Thread.Sleep(500);
        }
    }

    [Collection("LAN ports")]
    public class FenbeRiaNetTcpTests : IClassFixture<LanTcpFixture>, IDisposable
    {
        private readonly LanTcpFixture fixture;
        /// <summary>
        /// Each test instance gets new collections, fed by handlers added in the constructor and
        /// removed in Dispose, so events from one test do not reach another.
        /// </summary>
        private readonly BlockingCollection<DmTcpPacket> requests = new BlockingCollection<DmTcpPacket>();
        private readonly BlockingCollection<LoginResponseEventArgs> responses = new BlockingCollection<LoginResponseEventArgs>();

        public FenbeRiaNetTcpTests(LanTcpFixture fixture)
        {
            this.fixture = fixture;
            NetworkManager.Instance.LoginRequestReceived += OnLoginRequest;
            NetworkManager.Instance.LoginResponseReceived += OnLoginResponse;
        }

        private void OnLoginRequest(object sender, LoginRequestReceivedEventArgs e)
        {
            requests.Add(e.TcpPacket);
        }

        private void OnLoginResponse(object sender, LoginResponseEventArgs e)
        {
            responses.Add(e);
        }

        public void Dispose()
        {
            NetworkManager.Instance.LoginRequestReceived -= OnLoginRequest;
            NetworkManager.Instance.LoginResponseReceived -= OnLoginResponse;
        }

        /// <summary>A reply from the server to the client of the request, as StateGroupStarted sends it.</summary>
        private static void Reply(DmTcpPacket request, int cmdType, int lastCmd, string json)
        {
            // The reply copies the request's transaction id so the client can pair them. It also
            // swaps the request's addresses, going from the request's target back to its sender.
            DmPacketHeader header = FenbeRiaNet.Header(cmdType, lastCmd, json, request.SenderIp);
            header.TransactionId = request.CommandHeader.TransactionId;
            NetworkManager.Instance.DoSendCommandToClient(new DmTcpPacket(request.TargetIp, request.SenderIp, header, json));
        }

        [Fact]
        public void LoginRequestIsRaisedWithTheSenderAndTheGrantReachesTheClient()
        {
            // Joined is shared by the class, so only the first caller joins, and every test sees
            // the same request.
            DmTcpPacket request = fixture.Joined();

            // 5 is the command type Login below also sends for login requests.
            Assert.Equal(5, request.CommandHeader.CmdType);
            DmUserHandle sender = new DmUserHandle(JObject.Parse(request.MetaData));
            Assert.Equal(DmUserHandleManager.Instance.GetLocalUserByRemote("127.0.0.1"), sender);
            Assert.Equal(IniFile.Instance.GetLocalDeviceName(), sender.DecodedName);

            JObject grant = new JObject();
            grant.Add("isGranted", true);
            // The user list holds the local user's JSON as a string element.
            grant.Add("userList", new JArray(DmUserHandleManager.Instance.GetLocalUserByRemote("127.0.0.1").ConvertToJsonString(false)));
            // Command 2 with last command 5 must come back as an accepted response with the same
            // body and transaction id.
            Reply(request, 2, 5, grant.ToString());

            LoginResponseEventArgs response = FenbeRiaNet.Take(responses);
            Assert.NotNull(response);
            Assert.True(response.Accepted);
            Assert.Equal(grant.ToString(), response.TcpPacket.MetaData);
            Assert.Equal(request.CommandHeader.TransactionId, response.TcpPacket.CommandHeader.TransactionId);
        }

        [Fact]
        public void RefusalAndHandshakeCommandsRaiseTheirOwnEvents()
        {
            BlockingCollection<string> seen = new BlockingCollection<string>();
            NetworkManager nm = NetworkManager.Instance;
            // One handler per event, each adding its own name, so matching the sent command shows
            // which event fired.
            HostHeartBeatReceivedEventHandler host = (s, e) => seen.Add("HostHeartBeat");
            ClientHeartBeatReceivedEventHandler client = (s, e) => seen.Add("ClientHeartBeat");
            LogoutMsgReceivedEventHandler logout = (s, e) => seen.Add("Logout");
            LoginConfirmationReceivedEventHandler confirm = (s, e) => seen.Add("ConfirmLogin");
            EvictMemberReceivedEventHandler evict = (s, e) => seen.Add("EvictMember");
            nm.HostHeartBeatReceived += host;
            nm.CilentHeartBeatReceived += client;
            nm.LogoutMsgReceived += logout;
            nm.LoginConfirmationReceived += confirm;
            nm.EvictMemberReceived += evict;
            try
            {
                DmTcpPacket request = fixture.Joined();

                // Command 1 with isGranted false must come back as a refusal.
                Reply(request, 1, 5, "{\"isGranted\":false,\"reason\":5}");
                LoginResponseEventArgs refusal = FenbeRiaNet.Take(responses);
                Assert.NotNull(refusal);
                Assert.False(refusal.Accepted);

                // From the host to the client, and from the client to the host.
                foreach (string command in new[] { "HostHeartBeat", "Logout", "EvictMember" })
                {
                    // Sent from the server to the client as command 10; the command name travels
                    // in the body.
                    Reply(request, 10, 0, "{\"command\":\"" + command + "\"}");
                    Assert.Equal(command, FenbeRiaNet.Take(seen));
                }
                foreach (string command in new[] { "ClientHeartBeat", "ConfirmLogin" })
                {
                    string json = "{\"command\":\"" + command + "\"}";
                    // Sent from the joined client to the server as DM_CMD_HANDSHAKE, addressed
                    // from the request's sender to its target.
                    nm.DoSendCommandToHost(new DmTcpPacket(request.SenderIp, request.TargetIp,
                        FenbeRiaNet.Header((int)DmTcpCmdType.DM_CMD_HANDSHAKE, 0, json, request.TargetIp), json));
                    // Take gives null after ten seconds, which fails the equality.
                    Assert.Equal(command, FenbeRiaNet.Take(seen));
                }
            }
            finally
            {
                nm.HostHeartBeatReceived -= host;
                nm.CilentHeartBeatReceived -= client;
                nm.LogoutMsgReceived -= logout;
                nm.LoginConfirmationReceived -= confirm;
                nm.EvictMemberReceived -= evict;
            }
        }

        [Fact]
        public void ATransferMessageCarriesItsContentOnce()
        {
            fixture.Joined();
            BlockingCollection<DmTcpPacket> got = new BlockingCollection<DmTcpPacket>();
            FspMessageReceivedEventHandler handler = (s, e) => got.Add(e.TcpPacket);
            NetworkManager.Instance.FspMessageReceived += handler;
            try
            {
                JObject content = new JObject();
                content.Add("mKey", "t1");
                NetworkManager.Instance.SendTransferMessage(content, true, DmUserHandleManager.Instance.GetLocalUserByRemote("127.0.0.1"));
                DmTcpPacket packet = FenbeRiaNet.Take(got);
                Assert.NotNull(packet);
                // The received message must hold exactly one content entry.
                Assert.Single(new DmFspMsg(packet.MetaData).GetContents());
            }
            finally
            {
                NetworkManager.Instance.FspMessageReceived -= handler;
            }
        }

        /// <summary>Sends a login request as a client at the given address would.</summary>
        private DmTcpPacket Login(TcpClient client, string json)
        {
            byte[] header = FenbeRiaNet.Header(5, 0, json, IPAddress.Loopback).ConvertToBytes();
            byte[] data = Encoding.UTF8.GetBytes(json);
            NetworkStream stream = client.GetStream();
            // In pieces, as TCP may deliver it.
            stream.Write(header, 0, 3);
            // The pauses make the reader see 3 header bytes, then the rest with 10 body bytes,
            // then the remainder, so it has to keep reading until the header and DataLen bytes are
            // complete. json must be at least 10 UTF-8 bytes long.
            Thread.Sleep(200);
            stream.Write(header, 3, header.Length - 3);
            stream.Write(data, 0, 10);
            Thread.Sleep(200);
            stream.Write(data, 10, data.Length - 10);
            // Gives the request the server raised, or null after ten seconds.
            return FenbeRiaNet.Take(requests);
        }

        [Fact]
        public void AMemberWhoseConnectionEndsIsReportedDisconnected()
        {
            BlockingCollection<DmUserHandle> gone = new BlockingCollection<DmUserHandle>();
            // OnClientDisconnected is a single shared field, so the old delegate is saved and
            // restored in finally.
            NetworkManager.DmClientDisconnectDelegate previous = NetworkManager.Instance.OnClientDisconnected;
            NetworkManager.Instance.OnClientDisconnected = u => gone.Add(u);
            DmUserHandle member = DmUserHandleManager.Instance.GetLocalUserByRemote("127.0.0.3");
            member.IpAddr = "127.0.0.3";
            try
            {
                using (TcpClient client = LanTcpFixture.Connect("127.0.0.3"))
                {
                    DmTcpPacket request = Login(client, member.ConvertToJsonString(false));
                    Assert.NotNull(request);
                    Assert.Equal(member, new DmUserHandle(JObject.Parse(request.MetaData)));
                    // Registered as a member only after its login arrives, so the disconnect can
                    // be matched to it.
                    DmUserHandleManager.Instance.AddUser(member);
                }

                // Leaving the using block closes the socket, and the server must report the same
                // member.
                Assert.Equal(member, FenbeRiaNet.Take(gone));
            }
            finally
            {
                NetworkManager.Instance.OnClientDisconnected = previous;
                DmUserHandleManager.Instance.RemoveUser(member);
            }
        }

        [Fact]
        public void DataSentInPiecesIsReadWholeAndANegativeLengthEndsTheConnection()
        {
            string json = DmUserHandleManager.Instance.GetLocalUserByRemote("127.0.0.2").ConvertToJsonString(false);
            using (TcpClient client = LanTcpFixture.Connect("127.0.0.2"))
            {
                DmTcpPacket request = Login(client, json);
                Assert.NotNull(request);
                Assert.Equal(json, request.MetaData);
                // The sender comes from the connection, not from the header that Login filled with
                // loopback.
                Assert.Equal(IPAddress.Parse("127.0.0.2"), request.SenderIp);

                // A header claiming -1 body bytes. The server must close the connection, which
                // shows here as Read returning 0 within ten seconds rather than timing out.
                DmPacketHeader bad = new DmPacketHeader();
                bad.CmdType = 5;
                bad.DataLen = -1;
                NetworkStream stream = client.GetStream();
                // Only HEADER_SIZE bytes go out, with no body.
                stream.Write(bad.ConvertToBytes(), 0, DmPacketHeader.HEADER_SIZE);
                stream.ReadTimeout = 10000;
                Assert.Equal(0, stream.Read(new byte[16], 0, 16));
            }
        }
    }

    /// <summary>The joining side's DmTcpClient against a plain listener on a free port.</summary>
    [Collection("LAN ports")]
    public class FenbeRiaNetClientTests
    {
        public FenbeRiaNetClientTests()
        {
            FenbeRiaNet.Init();
        }

        /// <summary>
        /// Waits up to ten seconds for the joining side, so a wrong port fails with a message
        /// instead of hanging.
        /// </summary>
        private static TcpClient Accept(TcpListener host)
        {
            IAsyncResult pending = host.BeginAcceptTcpClient(null, null);
            Assert.True(pending.AsyncWaitHandle.WaitOne(10000), "no connection on the given port");
            return host.EndAcceptTcpClient(pending);
        }

        [Fact]
        public void JoiningUsesTheGivenPortAndAHeaderInPiecesIsReadWhole()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            TcpListener host = new TcpListener(IPAddress.Loopback, 0);
            host.Start();
            BlockingCollection<LoginResponseEventArgs> responses = new BlockingCollection<LoginResponseEventArgs>();
            LoginResponseEventHandler handler = (s, e) => responses.Add(e);
            NetworkManager.Instance.LoginResponseReceived += handler;
            try
            {
                // The join must connect to this port rather than to NetworkManager.TCP_PORT.
                NetworkManager.Instance.JoinWlanGroup(IPAddress.Loopback, ((IPEndPoint)host.LocalEndpoint).Port);
                using (TcpClient client = Accept(host))
                {
                    string json = "{\"isGranted\":true}";
                    byte[] header = FenbeRiaNet.Header(2, 5, json, IPAddress.Loopback).ConvertToBytes();
                    byte[] data = Encoding.UTF8.GetBytes(json);
                    NetworkStream stream = client.GetStream();
                    // 3 header bytes, a pause, then the rest with the body, so the client has to
                    // assemble the header.
                    stream.Write(header, 0, 3);
                    Thread.Sleep(200);
                    stream.Write(header, 3, header.Length - 3);
                    stream.Write(data, 0, data.Length);

                    LoginResponseEventArgs response = FenbeRiaNet.Take(responses);
                    Assert.NotNull(response);
                    Assert.True(response.Accepted);
                    Assert.Equal(json, response.TcpPacket.MetaData);
                }
            }
            finally
            {
                NetworkManager.Instance.LoginResponseReceived -= handler;
                // Stops the client that JoinWlanGroup made, even after a failed assertion.
                NetworkManager.Instance.StopClient();
                host.Stop();
            }
        }

        [Fact]
        public void AFailingHandlerEndsTheConnectionAndReportsIt()
        {
            TcpListener host = new TcpListener(IPAddress.Loopback, 0);
            host.Start();
            // Used directly rather than through NetworkManager, so its own events can be watched.
            DmTcpClient joined = new DmTcpClient(IPAddress.Loopback, ((IPEndPoint)host.LocalEndpoint).Port);
            BlockingCollection<string> gone = new BlockingCollection<string>();
            // Every command throws, so the client must end the connection and raise
            // ServerDisconnected.
            joined.CommandReceived += (s, e) => { throw new InvalidOperationException("handler failed"); };
            joined.ServerDisconnected += (s, e) => gone.Add("disconnected");
            try
            {
                joined.ConnectToServer();
                using (TcpClient client = Accept(host))
                {
                    string json = "{\"command\":\"HostHeartBeat\"}";
                    byte[] header = FenbeRiaNet.Header(10, 0, json, IPAddress.Loopback).ConvertToBytes();
                    byte[] data = Encoding.UTF8.GetBytes(json);
                    // One whole command-10 packet is enough to reach the throwing handler.
                    client.GetStream().Write(header, 0, header.Length);
                    client.GetStream().Write(data, 0, data.Length);

                    Assert.Equal("disconnected", FenbeRiaNet.Take(gone));
                }
            }
            finally
            {
                joined.Disconnect();
                host.Stop();
            }
        }
    }

    /// <summary>WlanManager's listener on its fixed UDP port, and a peer at 127.0.0.2 on the same port.</summary>
    public class LanUdpFixture : IDisposable
    {
        public readonly UdpClient Peer;

        public LanUdpFixture()
        {
            FenbeRiaNet.Init();
            // The fixture fails at once if the listener does not start.
            Assert.True(WlanManager.Instance.StartWlanListener());
            Peer = new UdpClient();
            // ReuseAddress lets this socket bind the port that WlanManager's listener has just
            // taken.
            Peer.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            Peer.Client.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), WlanManager.UDP_LISTEN_PORT));
            // Receive throws SocketException after 3000 ms instead of blocking the test.
            Peer.Client.ReceiveTimeout = 3000;
        }

        public void Dispose()
        {
            Peer.Close();
            WlanManager.Instance.StopWlanListener();
            // Let the beacon worker end, so that a later StartWlanListener can run it again.
            Thread.Sleep(1000);
            // Removes the peers the probes listed, so later classes start with an empty user list.
            foreach (DmWlanUser user in DmWlanUserManager.Instance.GetUsers())
            {
                DmWlanUserManager.Instance.Remove(user);
            }
        }
    }

    [Collection("LAN ports")]
    public class FenbeRiaNetUdpTests : IClassFixture<LanUdpFixture>
    {
        private readonly UdpClient peer;

        public FenbeRiaNetUdpTests(LanUdpFixture fixture)
        {
            peer = fixture.Peer;
        }

        /// <summary>
        /// Builds a probe whose body is a DmWlanUser carrying the given IP and the nick 'peer'.
        /// </summary>
        private static byte[] Probe(string ip)
        {
            DmWlanUser user = new DmWlanUser();
            user.Ip = ip;
            user.Nick = "peer";
            return new DmUdpPacket((byte)UDPPacketType.Probe, Encoding.UTF8.GetBytes(user.ToString())).GetBytes();
        }

        [Fact]
        public void AProbeIsAnsweredAndThePeerIsListed()
        {
            byte[] probe = Probe("127.0.0.2");
            peer.Send(probe, probe.Length, new IPEndPoint(IPAddress.Loopback, WlanManager.UDP_LISTEN_PORT));

            IPEndPoint from = null;
            byte[] answer = peer.Receive(ref from);
            DmUdpPacket packet = new DmUdpPacket(answer, answer.Length);
            Assert.Equal((byte)UDPPacketType.Response, packet.Type);
            DmWlanUser me = new DmWlanUser(JObject.Parse(Encoding.UTF8.GetString(packet.Body)));
            Assert.Equal("127.0.0.1", me.Ip);
            Assert.Equal(IniFile.Instance.GetLocalDeviceName(), me.Nick);

            DmWlanUser listed = DmWlanUserManager.Instance.GetUsers().Single(u => u.Ip == "127.0.0.2");
            Assert.Equal("peer", listed.Nick);
        }

        [Fact]
        public void AProbeFromOurOwnAddressIsNeitherAnsweredNorListed()
        {
            // Sent from 127.0.0.1 on the listening port: an answer would go back to this socket.
            byte[] probe = Probe("127.0.0.9");
            using (UdpClient self = new UdpClient())
            {
                self.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                self.Client.Bind(new IPEndPoint(IPAddress.Loopback, WlanManager.UDP_LISTEN_PORT));
                self.Client.ReceiveTimeout = 3000;
                self.Send(probe, probe.Length, new IPEndPoint(IPAddress.Parse("127.0.0.3"), WlanManager.UDP_LISTEN_PORT));
                IPEndPoint from = null;
                // No answer within 3000 ms makes Receive throw.
                Assert.Throws<SocketException>(() => self.Receive(ref from));
            }
            // Nor may the address named in the body be listed.
            Assert.DoesNotContain(DmWlanUserManager.Instance.GetUsers(), u => u.Ip == "127.0.0.9");
        }

        [Fact]
        public void TheListenerStoppedAndStartedAtOnceRunsAgain()
        {
            // Restarts the fixture's own listener, so the class's other tests still find one
            // running whatever the order.
            WlanManager.Instance.StopWlanListener();
            Assert.True(WlanManager.Instance.StartWlanListener());
        }
    }

    public class FenbeRiaNetTests
    {
        public FenbeRiaNetTests()
        {
            FenbeRiaNet.Init();
        }

        [Fact]
        public void AnSsidOfOursDecodesBackAndAForeignOneIsRefused()
        {
            // 'Office PC' with both flags true must decode to that name, autoPwd true, the Windows
            // OS type and the TCP port.
            SsidInfo clear = NetworkManager.GenerateSsidInfo(SSIDTranslator.GenerateSsid("Office PC", true, true));
            Assert.Equal("Office PC", clear.displayName);
            Assert.True(clear.autoPwd);
            Assert.Equal(NetworkManager.WINDOWS, clear.osType);
            Assert.Equal(NetworkManager.TCP_PORT, clear.port);

            // A name with an accented letter and CJK characters must survive encoding unchanged.
            string name = "Zé 的电脑";
            string encoded = SSIDTranslator.GenerateSsid(name, false, false);
            SsidInfo info = NetworkManager.GenerateSsidInfo(encoded);
            Assert.Equal(name, info.displayName);
            Assert.False(info.autoPwd);

            // An SSID not made by GenerateSsid gives null and is not accepted.
            Assert.Null(NetworkManager.GenerateSsidInfo("HomeNetwork"));
            Assert.False(SSIDTranslator.IsSsidAcceptable("HomeNetwork"));
            // One character changed: the checksum no longer matches.
            Assert.False(SSIDTranslator.IsSsidAcceptable(encoded.Substring(0, 3) + "Z" + encoded.Substring(4)));
        }

        [Fact]
        public void ALongNameIsCutSoThatTheSsidFitsAndStillDecodes()
        {
            // The generated SSID must fit in 32 characters, and the decoded name must be a prefix
            // of the 30-character original.
            string name = new string('x', 30);
            string ssid = SSIDTranslator.GenerateSsid(name, true, true);
            Assert.True(ssid.Length <= 32);
            Assert.StartsWith(NetworkManager.GenerateSsidInfo(ssid).displayName, name);

            // The same must hold for 30 CJK characters with the other flags.
            string wide = new string('电', 30);
            ssid = SSIDTranslator.GenerateSsid(wide, false, true);
            Assert.True(ssid.Length <= 32);
            Assert.StartsWith(NetworkManager.GenerateSsidInfo(ssid).displayName, wide);
        }

        [Fact]
        public void AppendedFileContentGetsAFetchableThumbnailUrl()
        {
            JObject content = new JObject();
            content.Add("category", "image");
            content.Add("title", "a.jpg");
            content.Add("owner", "imei1");
            content.Add("url", "pics");
            content.Add("thumb_url", "thumbs");
            DmFspMsg msg = new DmFspMsg("INVITE", "B", "A", 1);
            msg.AppendBody(new List<JObject> { content });
            JObject sent = (JObject)msg.GetContents()[0];
            Assert.Equal("http://imei1:9876/media/db/thumb/image/thumbs/a.jpg", (string)sent["thumb_url"]);
        }

        [Fact]
        public void AThreadAddedBeforeItStartsCanBeKilledAndAFinishedOnesNameTakenAgain()
        {
            DmThreadManager manager = new DmThreadManager();
            Thread waiting = new Thread(() => Thread.Sleep(Timeout.Infinite));
            waiting.IsBackground = true;
            // Added before it starts, and the manager must accept it.
            manager.AddToManager("waiting", waiting);

            // gate keeps 'finished' alive while it is added, then lets it end; Join makes sure it
            // has ended before its name is reused.
            ManualResetEvent gate = new ManualResetEvent(false);
            Thread finished = new Thread(() => gate.WaitOne());
            finished.Start();
            manager.AddToManager("finished", finished);
            gate.Set();
            finished.Join();
            // Adding the name again must succeed once its thread has ended.
            manager.AddToManager("finished", new Thread(() => { }));

            // Started only after adding. KillThread must end it, since it would otherwise sleep
            // forever, and Join gives it ten seconds.
            waiting.Start();
            manager.KillThread("waiting");
            Assert.True(waiting.Join(10000));
        }

        [Fact]
        public void AValueWrittenIsReadBackByANewIniFile()
        {
            try
            {
                // Values of two types are written, then CreateInstance makes a new IniFile that
                // must read them back, so they must have been stored.
                IniFile.Instance.WriteValue("F1Test", "Name", "Zé 的电脑");
                IniFile.Instance.WriteValue("F1Test", "Count", 7);
                IniFile.CreateInstance();
                Assert.Equal("Zé 的电脑", IniFile.Instance.GetString("F1Test", "Name", ""));
                Assert.Equal(7, IniFile.Instance.GetInt32("F1Test", "Count", 0));

                // After Name is deleted its default comes back, and only Count is left in the
                // section.
                IniFile.Instance.DeleteKey("F1Test", "Name");
                Assert.Equal("none", IniFile.Instance.GetString("F1Test", "Name", "none"));
                Assert.Equal(new[] { "Count" }, IniFile.Instance.GetKeyNames("F1Test"));
            }
            finally
            {
                // The section goes even on failure; the check after finally runs only when the
                // test got that far.
                IniFile.Instance.DeleteSection("F1Test");
            }
            Assert.DoesNotContain("F1Test", IniFile.Instance.GetSectionNames());
        }

        [Fact]
        public void TheApiUserIsStoredEncryptedAndReadBackPlain()
        {
            // Read raw so the key can be restored or deleted afterwards.
            string old = IniFile.Instance.GetString("ApiConfig", "KuainaUser2", "");
            try
            {
                IniFile.Instance.SetKuaiyaUser("user-42");
                // The stored value must differ from the id, yet ApiConfig must give the id back.
                Assert.NotEqual("user-42", IniFile.Instance.GetString("ApiConfig", "KuainaUser2", ""));
                Assert.Equal("user-42", ApiConfig.Instance.UserId);
            }
            finally
            {
                if (old == "")
                {
                    IniFile.Instance.DeleteKey("ApiConfig", "KuainaUser2");
                }
                else
                {
                    IniFile.Instance.WriteValue("ApiConfig", "KuainaUser2", old);
                }
            }
        }

        [Fact]
        public void LoggerCreateLogsWithoutProcessorArchitecture()
        {
            // The logger is rebuilt with PROCESSOR_ARCHITECTURE unset, and the variable is
            // restored even if creation throws.
            string arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", null);
            try
            {
                Logger.Destroy();
                Logger.Create();
            }
            finally
            {
                Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", arch);
            }
            // A unique marker shows the log read back is the one just written, and the log must
            // still contain 'Arch: '.
            string marker = "F1 marker " + Guid.NewGuid();
            Logger.Instance.Error(marker);
            string log = Logger.Instance.GetLatestLog();
            Assert.Contains("Arch: ", log);
            Assert.Contains(marker, log);
        }

        [Fact]
        public void TransferLogsAndFailuresArePostedToTheConfiguredServer()
        {
            // A local listener on a free port receives the posts.
            int port = TestPorts.FreeTcp();
            HttpListener server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            string old = IniFile.Instance.GetString("ApiConfig", "PcServer", "");
            try
            {
                // With nothing configured, the default server must be the loopback constant.
                if (old == "")
                {
                    Assert.Equal(NetworkManager.LOOPBACK, ApiConfig.PC_SERVER);
                }
                IniFile.Instance.WriteValue("ApiConfig", "PcServer", "127.0.0.1:" + port);

                // One item logged between begin and end must reach /v3/transfers listed under
                // trans, with its name in n.
                TransferLogManager.Instance.BeginTransferLog("s1");
                TransferLogManager.Instance.AddTransferItem(new TransferApi.TransferItem("k", "a.txt", 3, "o", "r", 0, 0));
                TransferLogManager.Instance.EndTransferLog();
                string transfers = Receive(server, "/v3/transfers");
                Assert.Equal("a.txt", (string)JObject.Parse(transfers)["trans"][0]["n"]);

                // AddfailedInfoSync waits for the server's answer, so it runs on its own thread
                // while Receive gives that answer.
                Thread failure = new Thread(() => EventApi.AddfailedInfoSync("the log", "SendFilesFailed"));
                failure.Start();
                JObject report = JObject.Parse(Receive(server, "/v3/events"));
                failure.Join();
                Assert.Equal("SendFilesFailed", (string)report["tag"]);
                Assert.Equal("the log", (string)report["log"]);
            }
            finally
            {
                if (old == "")
                {
                    IniFile.Instance.DeleteKey("ApiConfig", "PcServer");
                }
                else
                {
                    IniFile.Instance.WriteValue("ApiConfig", "PcServer", old);
                }
                server.Close();
            }
        }

        /// <summary>
        /// Waits up to ten seconds for one request and checks that it is a POST to the path. It
        /// then reads the body and answers 200 so the caller's post completes.
        /// </summary>
        private static string Receive(HttpListener server, string path)
        {
            IAsyncResult pending = server.BeginGetContext(null, null);
            Assert.True(pending.AsyncWaitHandle.WaitOne(10000), "no request for " + path);
            HttpListenerContext ctx = server.EndGetContext(pending);
            Assert.Equal("POST", ctx.Request.HttpMethod);
            Assert.Equal(path, ctx.Request.Url.AbsolutePath);
            string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            ctx.Response.StatusCode = 200;
            ctx.Response.Close();
            return body;
        }
    }
}
