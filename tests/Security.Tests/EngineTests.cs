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
using Newtonsoft.Json.Linq;
using PrileVan;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The engine started once, as Program.Main starts it (its state thread can start only once
    /// per process), on the fixed LAN ports; stopped when the class is done.
    /// </summary>
    public class EngineFixture : IDisposable
    {
        public EngineFixture()
        {
            // The lock lets only one thread at a time check for and create the two singletons.
            lock (typeof(Logger))
            {
                if (Logger.Instance == null)
                    Logger.Create();
                if (IniFile.Instance == null)
                    IniFile.CreateInstance();
            }
            // Every test starts from WlanReady, which the engine reaches after Start.
            Engine.Instance.Start();
            EngineTests.WaitFor(StateID.WlanReady);
        }

        public void Dispose()
        {
            Engine.Instance.Stop();
            // Let the TCP listener's worker end, so that a later StartTcpListening runs again.
            Thread.Sleep(500);
        }
    }

    /// <summary>
    /// Each test drives Engine.Instance as the main window did; a group member or host on the
    /// other side is a plain TCP socket at another loopback address.
    /// </summary>
    [Collection("LAN ports")]
    public class EngineTests : IClassFixture<EngineFixture>, IDisposable
    {
        /// <summary>
        /// interactions holds each (message, value) the engine raises, such as LoginReqReceived
        /// with the login packet. shown holds "chat &lt;content&gt;" for each chat and "files" for
        /// each file offer.
        /// </summary>
        private readonly BlockingCollection<Tuple<StateMessage, object>> interactions = new BlockingCollection<Tuple<StateMessage, object>>();
        private readonly BlockingCollection<string> shown = new BlockingCollection<string>();
        private readonly List<TcpClient> sockets = new List<TcpClient>();

        public EngineTests(EngineFixture fixture)
        {
            Engine.Instance.OnInteractDelegate = (m, v) => interactions.Add(Tuple.Create(m, v));
            // Reads the newest entry of the chat history at the moment the engine reports a chat.
            Engine.Instance.ChatMessageDelegate = () => shown.Add("chat " + DmChatTransferManager.Instance.ChatTransferHistoryList.Last().Content);
            Engine.Instance.FileRecvDelegate = () => shown.Add("files");
        }

        public void Dispose()
        {
            foreach (TcpClient c in sockets)
                c.Close();
            // As the first test shows, quitting with UserQuitGroup goes Idle, then PreStarting,
            // then WlanReady, so the next test again starts at WlanReady.
            Engine.Instance.Transition(StateID.Idle, StateTransitionCause.UserQuitGroup);
            WaitFor(StateID.WlanReady);
            Engine.Instance.OnInteractDelegate = null;
            Engine.Instance.ChatMessageDelegate = null;
            Engine.Instance.FileRecvDelegate = null;
        }

        /// <summary>
        /// Polls up to 100 × 100 ms = 10 s, then asserts, so a timeout reports the state the engine
        /// is actually in.
        /// </summary>
        public static void WaitFor(StateID id)
        {
            for (int i = 0; i < 100 && Engine.Instance.GetCurrentState() != id; i++)
                Thread.Sleep(100);
            Assert.Equal(id, Engine.Instance.GetCurrentState());
        }

        /// <summary>
        /// Gives null after 10 s, so a missing event fails on the assertion that follows instead of
        /// hanging.
        /// </summary>
        private static T Take<T>(BlockingCollection<T> items) where T : class
        {
            T item;
            return items.TryTake(out item, 10000) ? item : null;
        }

        /// <summary>
        /// For imei "0000000000E5" the name is "user0000000000E5", which is the prefix of the old
        /// backup folder in the backup test.
        /// </summary>
        private static DmUserHandle User(string ip, string imei)
        {
            DmUserHandle user = new DmUserHandle();
            user.IpAddr = ip;
            user.HttpPort = 9876;
            user.UserProfile.Imei = imei;
            user.UserProfile.Name = "user" + imei;
            return user;
        }

        /// <summary>
        /// DataLen is the UTF-8 byte count, not the character count. The header, exactly
        /// HEADER_SIZE bytes, is written before the payload on the same stream.
        /// </summary>
        private static void Send(TcpClient c, int cmdType, int lastCmd, int transactionId, string json, string to)
        {
            byte[] data = Encoding.UTF8.GetBytes(json);
            DmPacketHeader header = new DmPacketHeader();
            header.CmdType = (byte)cmdType;
            header.LastCmd = (byte)lastCmd;
            header.TransactionId = transactionId;
            header.DataLen = data.Length;
            header.IpAddr = Utilities.IPGen(IPAddress.Parse(to));
            c.GetStream().Write(header.ConvertToBytes(), 0, DmPacketHeader.HEADER_SIZE);
            c.GetStream().Write(data, 0, data.Length);
        }

        /// <summary>
        /// Read may return fewer bytes than asked, so the loop keeps reading until n bytes are in.
        /// A return of 0 means the peer closed, which becomes EndOfStreamException.
        /// </summary>
        private static byte[] ReadBytes(NetworkStream s, int n)
        {
            byte[] buf = new byte[n];
            for (int got = 0; got < n; )
            {
                int r = s.Read(buf, got, n - got);
                if (r <= 0)
                    throw new EndOfStreamException();
                got += r;
            }
            return buf;
        }

        /// <summary>The next packet of this command type that the engine sent on the socket.</summary>
        private static DmTcpPacket Next(TcpClient c, int cmdType, Func<JObject, bool> match = null)
        {
            // With the 10 s receive timeout, a read that waits too long throws instead of hanging.
            // Packets of other command types, or ones the predicate rejects, are read and dropped.
            // The returned packet's addresses are placeholders; only its header and JSON are used.
            c.ReceiveTimeout = 10000;
            while (true)
            {
                DmPacketHeader header = new DmPacketHeader(ReadBytes(c.GetStream(), DmPacketHeader.HEADER_SIZE));
                string json = Encoding.UTF8.GetString(ReadBytes(c.GetStream(), header.DataLen));
                if (header.CmdType == cmdType && (match == null || match(JObject.Parse(json))))
                    return new DmTcpPacket(IPAddress.Loopback, IPAddress.Loopback, header, json);
            }
        }

        private static Func<JObject, bool> Command(string command)
        {
            return j => (string)j["command"] == command;
        }

        /// <summary>Runs the command through the current state; gives what its delegate returned.</summary>
        private bool Execute(UICmd cmd)
        {
            // The wrapper records the delegate's own return value and sets done in finally, so the
            // wait ends even if the delegate throws. The test fails if the engine has not run the
            // command within 10 s.
            ManualResetEvent done = new ManualResetEvent(false);
            UICmdExecutionDelegate run = cmd.ExecutionDelegate;
            bool result = false;
            // cmd.Result is set only after the delegate returns, so it is taken here.
            cmd.ExecutionDelegate = p => { try { return result = run(p); } finally { done.Set(); } };
            Engine.Instance.Execute(cmd);
            Assert.True(done.WaitOne(10000));
            return result;
        }

        private void Transition(StateID id, StateTransitionCause cause, object var = null)
        {
            // The optional var goes along with the transition; Join passes the inviting host in
            // it.
            var parameters = new Dictionary<string, object>();
            parameters[UICmdParametersKey.TransitionID] = id;
            parameters[UICmdParametersKey.TransitionReason] = cause;
            parameters[UICmdParametersKey.TransitionVar] = var;
            Execute(new UICmd(UICmdType.Transition, parameters, UICmdDelegates.StateTransition));
        }

        /// <summary>Hosts a group and logs a member in from the given loopback address.</summary>
        private TcpClient Host(DmUserHandle member, bool grant, out DmTcpPacket response)
        {
            // The engine must be in WlanStarted before its listener accepts members.
            Transition(StateID.WlanStarting, StateTransitionCause.EngineStart);
            WaitFor(StateID.WlanStarted);
            TcpClient c = new TcpClient(new IPEndPoint(IPAddress.Parse(member.IpAddr), 0));
            sockets.Add(c);
            // The engine's listener binds on a worker of its own, shortly after Start.
            for (int i = 0; !c.Connected; i++)
            {
                try
                {
                    c.Connect(IPAddress.Loopback, NetworkManager.TCP_PORT);
                }
                catch (SocketException)
                {
                    if (i == 50)
                        throw;
                    Thread.Sleep(100);
                }
            }
            // Command type 5 carries the member's profile as a login with transaction id 77. The
            // engine raises LoginReqReceived, the test answers through UICmdLoginResponse, and the
            // reply comes back as type 2 when granted and type 1 when refused. A ConfirmLogin
            // (type 10) follows in both cases.
            Send(c, 5, 0, 77, member.ConvertToJsonString(false), "127.0.0.1");

            Tuple<StateMessage, object> asked = Take(interactions);
            Assert.Equal(StateMessage.LoginReqReceived, asked.Item1);
            Execute(new UICmdLoginResponse((DmTcpPacket)asked.Item2, grant));
            response = Next(c, grant ? 2 : 1);
            Send(c, 10, 0, 78, "{\"command\":\"ConfirmLogin\"}", "127.0.0.1");
            return c;
        }

        /// <summary>
        /// Polls up to 50 × 100 ms = 5 s before asserting the member count.
        /// </summary>
        private static void WaitMembers(int count)
        {
            for (int i = 0; i < 50 && DmUserHandleManager.Instance.RemoteUserList.Count != count; i++)
                Thread.Sleep(100);
            Assert.Equal(count, DmUserHandleManager.Instance.RemoteUserList.Count);
        }

        [Fact]
        public void AnIdleEngineStartsAgainThroughPreStartingUnlessItWasStopped()
        {
            BlockingCollection<string> entered = new BlockingCollection<string>();
            // Each state entry is recorded as "state cause", so the exact path of a transition can
            // be compared.
            Engine.Instance.OnStateEnterDelegate = (id, cause, v) => entered.Add(id + " " + cause);
            try
            {
                Engine.Instance.Transition(StateID.Idle, StateTransitionCause.UserQuitGroup);
                WaitFor(StateID.WlanReady);
                Assert.Equal(new[] { "Idle UserQuitGroup", "PreStarting UserQuitGroup", "WlanReady WmiDisabled" }, entered.ToArray());

                // After EngineStop the engine stays in Idle, unlike the quit above, which went on
                // to PreStarting.
                Engine.Instance.Transition(StateID.Idle, StateTransitionCause.EngineStop);
                Thread.Sleep(1000);
                Assert.Equal(StateID.Idle, Engine.Instance.GetCurrentState());

                // Six states entered while the state thread is still busy with Idle's job.
                ManualResetEvent busy = new ManualResetEvent(false);
                ManualResetEvent go = new ManualResetEvent(false);
                // Blocks the state thread inside its first PropertyChanged for up to 10 s. busy
                // tells the test that the thread is held, so the transitions after it pile up.
                System.ComponentModel.PropertyChangedEventHandler hold = (s, e) => { busy.Set(); go.WaitOne(10000); };
                Engine.Instance.PropertyChanged += hold;
                try
                {
                    Engine.Instance.Transition(StateID.Failed, StateTransitionCause.CommonError);
                    Engine.Instance.Transition(StateID.Idle, StateTransitionCause.EngineStop);
                    Assert.True(busy.WaitOne(10000));
                    for (int i = 0; i < 3; i++)
                    {
                        Engine.Instance.Transition(StateID.Failed, StateTransitionCause.CommonError);
                        Engine.Instance.Transition(StateID.Idle, StateTransitionCause.EngineStop);
                    }
                }
                finally
                {
                    // Releasing and unhooking in finally keeps a failed assertion from leaving the
                    // engine's thread blocked for later tests.
                    go.Set();
                    Engine.Instance.PropertyChanged -= hold;
                }
                // After the queued stops, an explicit PreStarting with EngineStart must still
                // bring the engine back to WlanReady. The UICmd path waits until the command has
                // run.
                Transition(StateID.PreStarting, StateTransitionCause.EngineStart);
                WaitFor(StateID.WlanReady);
            }
            finally
            {
                Engine.Instance.OnStateEnterDelegate = null;
            }
        }

        [Fact]
        public void AHostGrantsALoginThenChatsBothWaysAndEvicts()
        {
            DmUserHandle member = User("127.0.0.5", "0000000000E5");
            DmTcpPacket response;
            // The response must carry the login's transaction id 77 and isGranted true. The member
            // must appear, equal to the handle sent, as the only remote user.
            TcpClient c = Host(member, true, out response);
            Assert.Equal("Wlan started", Engine.Instance.ConnectionStatus);
            Assert.Equal(77, response.CommandHeader.TransactionId);
            Assert.True((bool)JObject.Parse(response.MetaData)["isGranted"]);
            WaitMembers(1);
            Assert.Equal(member, DmUserHandleManager.Instance.RemoteUserList[0]);

            Engine.Instance.Execute(new UICmdSendChatMsg("hello member", 1, 0));
            // A host chat reaches the member as command type 11 with the text in "content".
            Assert.Equal("hello member", (string)JObject.Parse(Next(c, 11).MetaData)["content"]);

            JObject chat = new JObject();
            chat.Add("content", "hello host");
            chat.Add("device", member.UserProfile.Imei);
            chat.Add("chat", 0);
            chat.Add("nick", "member");
            chat.Add("type", 1);
            chat.Add("subtype", 0);
            // A chat from the member, also type 11, must reach ChatMessageDelegate, which records
            // it as "chat hello host".
            Send(c, 11, 0, 79, chat.ToString(), "127.0.0.1");
            Assert.Equal("chat hello host", Take(shown));

            // Evicting sends the member an EvictMember command (type 10) and empties the member
            // list.
            Execute(new UICmdEvictUser(member));
            Next(c, 10, Command("EvictMember"));
            WaitMembers(0);
        }

        [Fact]
        public void ARefusedLoginIsAnsweredNoAndALaterConfirmationAdmitsNobody()
        {
            DmTcpPacket response;
            // The refusal arrives as type 1 with isGranted false. The ConfirmLogin that Host still
            // sends must not add the member, as checked a second later.
            Host(User("127.0.0.5", "0000000000E5"), false, out response);
            Assert.False((bool)JObject.Parse(response.MetaData)["isGranted"]);
            Thread.Sleep(1000);
            Assert.Empty(DmUserHandleManager.Instance.RemoteUserList);
        }

        [Fact]
        public void FilesSentToAMemberAreOfferedAndDeletingOneTellsItWhileAnEmptyListSendsNothing()
        {
            string dir = Path.Combine(Path.GetTempPath(), "EngineTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "offer.txt");
            File.WriteAllText(file, "offered");
            try
            {
                DmUserHandle member = User("127.0.0.5", "0000000000E5");
                DmTcpPacket response;
                TcpClient c = Host(member, true, out response);
                WaitMembers(1);

                var parameters = new Dictionary<string, object>();
                // An empty path list makes the send delegate return false. The test then expects
                // the first type 7 packet to be the INVITE for the real file.
                parameters[UICmdParametersKey.SendFilePath] = new string[0];
                parameters[UICmdParametersKey.SendFileTarget] = member;
                Assert.False(Execute(new UICmd(UICmdType.SendFile, parameters, UICmdDelegates.SendFiles)));

                parameters = new Dictionary<string, object>();
                parameters[UICmdParametersKey.SendFilePath] = new[] { file };
                parameters[UICmdParametersKey.SendFileTarget] = member;
                Assert.True(Execute(new UICmd(UICmdType.SendFile, parameters, UICmdDelegates.SendFiles)));
                // The offer is an FSP INVITE (type 7) whose first content entry carries the title
                // and the lKey that links it to its history record.
                DmFspMsg invite = new DmFspMsg(Next(c, 7).MetaData);
                Assert.Equal("INVITE", (string)invite.MsgHdr["Method"]);
                JObject offer = (JObject)invite.MsgHdr["Contents"][0];
                Assert.Equal("offer.txt", (string)offer["title"]);

                DmTransferHistory record = DmTransferHistoryManager.Instance.GetAllTransferHistory().Single(h => h.Lkey == (string)offer["lKey"]);
                // Deleting the record sends the member a transfer message with id 2 and the
                // record's Key, and removes the record from the history.
                Execute(new UICmdTransfer(record, TransferCmdType.Delete));
                JObject told = (JObject)new DmFspMsg(Next(c, 7).MetaData).MsgHdr["Contents"][0];
                Assert.Equal(2, DmTransferMessage.FromJson(told).mMessageId);
                Assert.Equal(record.Key, DmTransferMessage.FromJson(told).mKey);
                Assert.DoesNotContain(record, DmTransferHistoryManager.Instance.GetAllTransferHistory());
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void FilesOfferedByAMemberAreShownAndTheirTaskCanBeDeleted()
        {
            DmUserHandle member = User("127.0.0.5", "0000000000E5");
            DmTcpPacket response;
            TcpClient c = Host(member, true, out response);
            WaitMembers(1);

            JObject offer = new JObject();
            offer.Add("category", "document");
            offer.Add("title", "offered.txt");
            offer.Add("subtype", "file");
            // A fresh GUID in "path" makes the record's Key unique, so Single finds exactly this
            // offer among earlier ones.
            string key = "EngineTests" + Guid.NewGuid().ToString("N");
            offer.Add("path", key);
            offer.Add("size", 7);
            offer.Add("owner", member.UserProfile.Imei);
            offer.Add("url", "http://127.0.0.5:1/offered.txt");
            DmFspMsg invite = new DmFspMsg("INVITE", "127.0.0.1", "127.0.0.5", 1);
            invite.AddSubject("files");
            invite.AppendBody(offer);
            // The INVITE with subject "files" must raise FileRecvDelegate and create a ReceiveFile
            // record that can be deleted.
            Send(c, 7, 0, 80, invite.Packetize(), "127.0.0.1");
            Assert.Equal("files", Take(shown));

            DmTransferHistory record = DmTransferHistoryManager.Instance.GetAllTransferHistory().Single(h => h.Key == key);
            Assert.Equal(TransferType.ReceiveFile, record.TransType);
            Execute(new UICmdTransfer(record, TransferCmdType.Delete));
            Assert.DoesNotContain(record, DmTransferHistoryManager.Instance.GetAllTransferHistory());

            // Two entries, the first of them no object: the other is still offered.
            key = "EngineTests" + Guid.NewGuid().ToString("N");
            offer["path"] = key;
            invite = new DmFspMsg("INVITE", "127.0.0.1", "127.0.0.5", 2);
            invite.AddSubject("files");
            invite.AppendBody(new JObject());
            invite.AppendBody(offer);
            // Replacing the first content entry with the number 5 makes it a non-object. The offer
            // at index 1 must still be recorded.
            invite.MsgHdr["Contents"][0] = 5;
            Send(c, 7, 0, 81, invite.Packetize(), "127.0.0.1");
            Assert.Equal("files", Take(shown));
            // Polls up to 5 s for the second record before Single, which would throw if it were
            // missing.
            for (int i = 0; i < 50 && !DmTransferHistoryManager.Instance.GetAllTransferHistory().Any(h => h.Key == key); i++)
                Thread.Sleep(100);
            record = DmTransferHistoryManager.Instance.GetAllTransferHistory().Single(h => h.Key == key);
            Execute(new UICmdTransfer(record, TransferCmdType.Delete));
        }

        [Fact]
        public void ABackupRequestRenamesTheMembersOldBackupFolderInsideTheBackupFolder()
        {
            DmUserHandle member = User("127.0.0.5", "0000000000E5");
            DmTcpPacket response;
            TcpClient c = Host(member, true, out response);
            WaitMembers(1);
            // TrimEnd and a single appended backslash make the path end in exactly one "\" whether
            // or not the stored path had one.
            string backup = RalteroFolderManager.SubFolder["Backup"].TrimEnd('\\') + "\\";
            // An old folder named after the member's name plus "_0000" stands for an earlier
            // backup of this member.
            Directory.CreateDirectory(backup + "user0000000000E5_0000");
            try
            {
                JObject request = new JObject();
                request.Add("function", 13003);
                request.Add("platform", "Android/7.0");
                DmFspMsg message = new DmFspMsg("MESSAGE", "127.0.0.1", "127.0.0.5", 1);
                // A function 13003 request with platform "Android/7.0" should rename the old
                // folder to "Android7.0_0000", with the slash dropped, inside the same backup
                // folder. Then the new folder exists and the old one is gone.
                message.AppendBody(request);
                Send(c, 7, 0, 80, message.Packetize(), "127.0.0.1");
                for (int i = 0; i < 50 && !Directory.Exists(backup + "Android7.0_0000"); i++)
                    Thread.Sleep(100);
                Assert.True(Directory.Exists(backup + "Android7.0_0000"));
                Assert.False(Directory.Exists(backup + "user0000000000E5_0000"));
            }
            finally
            {
                // Both names are removed if present, so neither a passing nor a failing run leaves
                // folders behind.
                foreach (string dir in new[] { "user0000000000E5_0000", "Android7.0_0000" })
                    if (Directory.Exists(backup + dir))
                        Directory.Delete(backup + dir, true);
            }
        }

        /// <summary>
        /// A host at 127.0.0.6 in place of the engine's own TCP server, which holds the port; its
        /// answer lists the given user, by default the host itself.
        /// </summary>
        private TcpClient Join(bool grant, DmUserHandle host, DmUserHandle listed = null)
        {
            // The engine's own listener holds TCP_PORT and is stopped first. After 500 ms the fake
            // host listens on the same port at host.IpAddr, for example 127.0.0.6.
            NetworkManager.Instance.StopTcpListening();
            Thread.Sleep(500);
            TcpListener listener = new TcpListener(IPAddress.Parse(host.IpAddr), NetworkManager.TCP_PORT);
            try
            {
                // The address may still hold the TIME_WAIT of an earlier test's connection.
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                DmWlanUser inviter = new DmWlanUser();
                inviter.Ip = host.IpAddr;
                inviter.Nick = "host";
                // Joining makes the engine connect to the inviter's address. Poll waits up to
                // 10,000,000 µs = 10 s for that connection.
                Transition(StateID.WlanJoining, StateTransitionCause.UserJoinWlan, inviter);
                Assert.True(listener.Server.Poll(10000000, SelectMode.SelectRead));
                TcpClient c = listener.AcceptTcpClient();
                sockets.Add(c);
                // The engine's login is type 5. The answer echoes its transaction id, uses type 2
                // with reason 2 to grant or type 1 with reason 5 to refuse, and lists one user:
                // the host unless listed is given.
                DmTcpPacket request = Next(c, 5);
                JObject answer = new JObject();
                answer.Add("isOnline", false);
                answer.Add("reason", grant ? 2 : 5);
                answer.Add("isGranted", grant);
                answer.Add("userList", new JArray((listed ?? host).ConvertToJsonString(false)));
                Send(c, grant ? 2 : 1, 5, request.CommandHeader.TransactionId, answer.ToString(), "127.0.0.1");
                return c;
            }
            finally
            {
                // Stop only ends accepting. The accepted client stays open and is closed by
                // Dispose through sockets.
                listener.Stop();
                // On a thread of its own: the listener's BackgroundWorker takes the caller's
                // synchronization context, and xunit's would wait for the worker to end. Task.Run
                // is not enough, as Wait may run the task inline on the test's thread.
                Thread start = new Thread(NetworkManager.Instance.StartTcpListening);
                start.Start();
                start.Join();
            }
        }

        [Fact]
        public void AJoinedMemberKeepsItsHostByValueAndLeavesOnTheHostsLogout()
        {
            DmUserHandle host = User("127.0.0.6", "0000000000E6");
            TcpClient c = Join(true, host);
            // After a granted join the engine confirms with ConfirmLogin and enters WlanJoined.
            // Its stored host must equal the answer's host by value.
            Next(c, 10, Command("ConfirmLogin"));
            WaitFor(StateID.WlanJoined);
            Assert.Equal(host, DmUserHandleManager.Instance.RemoteHost);

            JObject beat = new JObject();
            beat.Add("command", "HostHeartBeat");
            beat.Add("commandContent", JObject.Parse(host.ConvertToJsonString(true)));
            // A HostHeartBeat carrying the host's profile must leave the engine in WlanJoined.
            Send(c, 10, 0, 81, beat.ToString(), "127.0.0.1");
            Thread.Sleep(1000);
            Assert.Equal(StateID.WlanJoined, Engine.Instance.GetCurrentState());

            beat["command"] = "Logout";
            // When the host sends Logout, the engine answers with its own Logout and returns to
            // WlanReady.
            Send(c, 10, 0, 82, beat.ToString(), "127.0.0.1");
            Next(c, 10, Command("Logout"));
            WaitFor(StateID.WlanReady);
        }

        [Fact]
        public void AHotspotStartWithNoServiceInstalledEndsInFailed()
        {
            // Starting the hotspot is expected to end in Failed with StartHotspotResult 5.
            Engine.Instance.Transition(StateID.HotSpotStarting, StateTransitionCause.EngineStart);
            WaitFor(StateID.Failed);
            Assert.Equal(5, Engine.Instance.StartHotspotResult);
        }

        [Fact]
        public void AJoinTheHostRefusesOrGrantsWithoutItselfEndsInFailed()
        {
            Join(false, User("127.0.0.6", "0000000000E6"));
            WaitFor(StateID.Failed);

            Join(true, User("127.0.0.6", "0000000000E6"), User("127.0.0.7", "0000000000E7"));
            WaitFor(StateID.Failed);
        }
    }
}
