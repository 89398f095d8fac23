/*
 * Runs the PIN pairing handshake between the PC's auth center and a phone-side auth center over a
 * real loopback TCP connection to NetworkManager's server. LoopbackPhone registers a user handle,
 * connects a TCP client and routes each received fn 13002 message to the PC's handler, the PC's
 * HTTP endpoint or the phone's Auth.Process; other FSP messages are queued. Events from both sides
 * land in two blocking queues, and each test drives the handshake by taking the expected event
 * codes in order with Next. Every test uses a fresh phone id and disposes the phone to unbind both
 * sides and close the connection.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using DravoTix;
using FenbeRia;
using FenbeRia.CamelLib;
using CamelLib = FenbeRia.CamelLib;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The PC hosts a group on its TCP port and a phone on loopback has joined it. The phone's
    /// side of the handshake is an AuthCenter of its own; both sides send through AuthTransport,
    /// so every FSP MESSAGE reaches the phone's TCP connection, and from there goes where the
    /// engine sends it: fn 13002 for the PC to CamelLib.BackupManager.HandleXAuthMsg, the rest to
    /// the phone.
    /// </summary>
    sealed class LoopbackPhone : IDisposable
    {
        /// <summary>
        /// Serves as the phone handle's address, the address of every BindTo and ValidateTo, and
        /// the source IP passed to the PC's handler.
        /// </summary>
        public const string Ip = "127.0.0.1";
        public readonly string Id;
        /// <summary>
        /// Any 13002 message whose TO equals this id is treated as addressed to the PC side.
        /// </summary>
        public readonly string PcId = Utilities.GetImei();
        public readonly IAuth Auth;
        public readonly DmUserHandle Handle = new DmUserHandle();
        /// <summary>
        /// PcEvents collects what BackupAuth raises and PhoneEvents what the phone's Auth raises;
        /// both are unbounded and drained only by Next.
        /// </summary>
        public readonly BlockingCollection<AuthEventArgs> PcEvents = new BlockingCollection<AuthEventArgs>();
        public readonly BlockingCollection<AuthEventArgs> PhoneEvents = new BlockingCollection<AuthEventArgs>();
        // what the PC sent the phone, other than the handshake: the FSP header and the content
        public readonly BlockingCollection<JObject[]> Messages = new BlockingCollection<JObject[]>();
        // the PC's part of the handshake goes to POST /camel/post/auth instead of fn 13002
        public bool AuthOverHttp;
        /// <summary>
        /// Built when the object is created but connected only in the constructor, after the
        /// handler is attached.
        /// </summary>
        private readonly DmTcpClient client = new DmTcpClient(IPAddress.Loopback, NetworkManager.TCP_PORT);

        /// <summary>Needs NetworkManager's TCP server (LanTcpFixture).</summary>
        public LoopbackPhone(string id)
        {
            Id = id;
            Handle.IpAddr = Ip;
            Handle.UserProfile.Imei = id;
            Handle.UserProfile.Name = "phone";
            Handle.UserProfile.RalteroPlatform = "TestPhone";
            // The handle is registered before connecting and removed only at the very end of
            // Dispose.
            DmUserHandleManager.Instance.AddUser(Handle);
            Auth = AuthServiceProvider.Create(id);
            Auth.RegClientEventHandler((s, e) => PhoneEvents.Add(e));
            // Assignment replaces any earlier handler, so only the most recently built phone
            // receives the PC's events; Dispose clears it again.
            BackupAuth.Instance.onAuthEventHandler = (s, e) => PcEvents.Add(e);

            // Subscribing before ConnectToServer means no command arriving right after the connect
            // is missed.
            client.CommandReceived += OnCommand;
            // the server drops a connection by its IP: let it be done with the last one from 127.0.0.1
            Thread.Sleep(500);
            client.ConnectToServer();
            // Polls at most 100 times at 100 ms, so the connect gets about ten seconds before the
            // assert fails.
            for (int i = 0; i < 100 && !client.Connected; i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(client.Connected, "phone did not connect to the PC");
            Thread.Sleep(300);
        }

        private void OnCommand(object sender, CommandEventArgs e)
        {
            // Packets that do not parse as FSP are dropped without being queued.
            DmFspMsg msg = new DmFspMsg(e.DmTcpPacket.MetaData);
            if (!msg.IsFsp())
            {
                return;
            }
            // Only the first entry of Contents is examined; further entries are ignored.
            JObject content = (JObject)msg.MsgHdr["Contents"][0];
            // The nullable cast makes a missing function field fall through to Messages instead of
            // throwing.
            if ((int?)content["function"] == 13002)
            {
                // With AuthOverHttp set, the PC's half is posted as JSON to the local HTTP server
                // on port 9876 rather than handed to HandleXAuthMsg.
                if ((string)content["TO"] == PcId && AuthOverHttp)
                {
                    using (WebClient web = new WebClient())
                    {
                        web.UploadString("http://127.0.0.1:9876/camel/post/auth", content.ToString());
                    }
                }
                else if ((string)content["TO"] == PcId)
                {
                    CamelLib.BackupManager.Instance.HandleXAuthMsg(Ip, content);
                }
                else
                {
                    // Anything not addressed to the PC is the phone's half and is fed to the
                    // phone's Auth with the PC's TCP address as the peer.
                    Auth.Process(new Address(Ip, NetworkManager.TCP_PORT), ToAuthMessage(content));
                }
                return;
            }
            Messages.Add(new JObject[] { msg.MsgHdr, content });
        }

        /// <summary>
        /// Copies the upper-case wire fields into an AuthMessage; the int casts throw if VERSION,
        /// REQUEST or CODE is missing, while missing strings become null.
        /// </summary>
        private static AuthMessage ToAuthMessage(JObject body)
        {
            AuthMessage msg = new AuthMessage();
            msg.header.verion = (int)body["VERSION"];
            msg.header.from = (string)body["FROM"];
            msg.header.to = (string)body["TO"];
            msg.header.sid = (string)body["SID"];
            msg.header.request = (int)body["REQUEST"];
            msg.control.code = (int)body["CODE"];
            msg.data.rand = (string)body["RAND"];
            msg.data.signature = (string)body["SIGNATURE"];
            return msg;
        }

        /// <summary>The next event with this code; events before it are skipped.</summary>
        public static AuthEventArgs Next(BlockingCollection<AuthEventArgs> events, AuthErrorCode code)
        {
            AuthEventArgs e;
            // Each TryTake waits up to ten seconds, and the wait restarts after every non-matching
            // event, which is consumed and lost.
            while (events.TryTake(out e, 10000))
            {
                if (e.code == code)
                {
                    return e;
                }
            }
            throw new TimeoutException("no " + code);
        }

        /// <summary>Pairs the phone with the PC as a user typing the PIN would; gives the PC's SUCCESSED event.</summary>
        public AuthEventArgs Bind(string pin)
        {
            // The phone starts the bind; the PC raises NEED_PIN, and BindFrom with the same PIN
            // stands in for the user entering it on the PC.
            Auth.BindTo(new Address(Ip, NetworkManager.TCP_PORT), PcId, pin);
            AuthEventArgs needPin = Next(PcEvents, AuthErrorCode.NEED_PIN);
            BackupAuth.Instance.certifyCenter.BindFrom(needPin.id, pin);
            return Next(PcEvents, AuthErrorCode.SUCCESSED);
        }

        public void Dispose()
        {
            // The handler is cleared first so teardown events do not reach the queue; both sides
            // then drop session and binding before the connection closes.
            BackupAuth.Instance.onAuthEventHandler = null;
            BackupAuth.Instance.certifyCenter.ResetSession(Id);
            BackupAuth.Instance.certifyCenter.UnBind(Id);
            Auth.UnBind(PcId);
            ((IDisposable)Auth).Dispose();
            client.Disconnect();
            // The pause lets the server register the disconnect before the user handle disappears.
            Thread.Sleep(300);
            DmUserHandleManager.Instance.RemoveUser(Handle);
        }
    }

    /// <summary>
    /// Tests sharing the "LAN ports" collection are not run in parallel by xUnit, so only one phone
    /// holds the TCP port and the BackupAuth handler at a time.
    /// </summary>
    [Collection("LAN ports")]
    public class PairingTests : IClassFixture<LanTcpFixture>
    {
        [Fact]
        public void BindWithThePinThenVerifyAuthorizesThePhone()
        {
            // with debug logging on, as in develop mode
            int develop = IniFile.Instance.GetInt32("Info", "IsDevelopMode", 0);
            // The logger is recreated so it picks up develop mode; the finally block restores the
            // old value and recreates it again.
            IniFile.Instance.WriteValue("Info", "IsDevelopMode", 1);
            Logger.Destroy();
            Logger.Create();
            try
            {
                BindAndVerify();
            }
            finally
            {
                IniFile.Instance.WriteValue("Info", "IsDevelopMode", develop);
                Logger.Destroy();
                Logger.Create();
            }
        }

        private static void BindAndVerify()
        {
            // A GUID in the id keeps bindings left over from earlier runs from colliding with this
            // phone.
            using (LoopbackPhone phone = new LoopbackPhone("pair1-" + Guid.NewGuid().ToString("N")))
            {
                AuthEventArgs bound = phone.Bind("4821");
                Assert.Equal(phone.Id, bound.id);
                // The session id carried by the PC's SUCCESSED event is the one the PC now treats
                // as authorized.
                Assert.True(BackupAuth.Instance.certifyCenter.IsAuthorized(phone.Id, bound.sid));
                LoopbackPhone.Next(phone.PhoneEvents, AuthErrorCode.SUCCESSED);
                Assert.True(phone.Auth.IsBindedServer(phone.PcId));

                // A second handshake on the existing binding must yield a new session id and
                // revoke the one from binding.
                phone.Auth.ValidateTo(new Address(LoopbackPhone.Ip, NetworkManager.TCP_PORT), phone.PcId);
                AuthEventArgs verified = LoopbackPhone.Next(phone.PcEvents, AuthErrorCode.SUCCESSED);
                Assert.NotEqual(bound.sid, verified.sid);
                Assert.True(CamelLib.BackupManager.Instance.certifyCenter.IsAuthorized(phone.Id, verified.sid));
                Assert.False(CamelLib.BackupManager.Instance.certifyCenter.IsAuthorized(phone.Id, bound.sid));
                LoopbackPhone.Next(phone.PhoneEvents, AuthErrorCode.SUCCESSED);
                Assert.True(phone.Auth.IsAuthorized(phone.PcId, verified.sid));

                // the debug log shows the exchange, but not HA1, which is enough to sign
                string log = Logger.Instance.GetLatestLog();
                // The assertions require the exchange to be logged in develop mode while HA1 and
                // the raw signature never appear.
                Assert.Contains("GenSignature: ", log);
                Assert.Contains("Verify remote: ", log);
                Assert.DoesNotContain("ha1: ", log);
                Assert.DoesNotContain("rawSignature: ", log);
            }
        }

        [Fact]
        public void AServerThatAnswersHelloWithoutItsProofIsNotBound()
        {
            using (LoopbackPhone phone = new LoopbackPhone("pair5-" + Guid.NewGuid().ToString("N")))
            {
                // the PC binds to the phone; the phone answers SUCCESSED but sends no signature
                BackupAuth.Instance.certifyCenter.BindTo(new Address(LoopbackPhone.Ip, NetworkManager.TCP_PORT), phone.Id, "6061");
                AuthEventArgs needPin = LoopbackPhone.Next(phone.PcEvents, AuthErrorCode.NEED_PIN);
                JObject success = new JObject(new JProperty("function", 13002), new JProperty("VERSION", 1),
                    new JProperty("TO", phone.PcId), new JProperty("FROM", phone.Id), new JProperty("REQUEST", (int)RequestType.HELLO),
                    new JProperty("SID", needPin.sid), new JProperty("CODE", (int)AuthErrorCode.SUCCESSED),
                    new JProperty("RAND", ""), new JProperty("SIGNATURE", ""));
                // Calling the handler directly skips the TCP path; the SID from NEED_PIN ties the
                // fake reply to the PC's open session.
                CamelLib.BackupManager.Instance.HandleXAuthMsg(LoopbackPhone.Ip, success);

                // The PC answers the unproven SUCCESSED by sending PIN_INCORRECT to the phone, and
                // keeps no binding.
                AuthEventArgs refused = LoopbackPhone.Next(phone.PhoneEvents, AuthErrorCode.PIN_INCORRECT);
                Assert.Equal(phone.Id, refused.id);
                Assert.False(BackupAuth.Instance.certifyCenter.IsBindedServer(phone.Id));
            }
        }

        [Fact]
        public void ThreeWrongPinsLockTheSession()
        {
            using (LoopbackPhone phone = new LoopbackPhone("pair2-" + Guid.NewGuid().ToString("N")))
            {
                phone.Auth.BindTo(new Address(LoopbackPhone.Ip, NetworkManager.TCP_PORT), phone.PcId, "1111");
                // Two wrong PINs each give FAILED followed by a fresh NEED_PIN; the third wrong
                // PIN gives LOCKED on both sides.
                for (int i = 0; i < 2; i++)
                {
                    AuthEventArgs needPin = LoopbackPhone.Next(phone.PcEvents, AuthErrorCode.NEED_PIN);
                    BackupAuth.Instance.certifyCenter.BindFrom(needPin.id, "2222");
                    LoopbackPhone.Next(phone.PcEvents, AuthErrorCode.FAILED);
                }
                AuthEventArgs last = LoopbackPhone.Next(phone.PcEvents, AuthErrorCode.NEED_PIN);
                BackupAuth.Instance.certifyCenter.BindFrom(last.id, "2222");
                LoopbackPhone.Next(phone.PcEvents, AuthErrorCode.LOCKED);
                LoopbackPhone.Next(phone.PhoneEvents, AuthErrorCode.LOCKED);

                // locked: the right PIN no longer counts
                BackupAuth.Instance.certifyCenter.BindFrom(last.id, "1111");
                LoopbackPhone.Next(phone.PcEvents, AuthErrorCode.INVALID_OPERATION);
                Assert.False(BackupAuth.Instance.certifyCenter.IsAuthorized(phone.Id, last.sid));
                Assert.False(phone.Auth.IsBindedServer(phone.PcId));
            }
        }

        [Fact]
        public void AWrongPinCanBeRetriedAndTheRightOneStillBinds()
        {
            using (LoopbackPhone phone = new LoopbackPhone("pair3-" + Guid.NewGuid().ToString("N")))
            {
                phone.Auth.BindTo(new Address(LoopbackPhone.Ip, NetworkManager.TCP_PORT), phone.PcId, "5555");
                AuthEventArgs needPin = LoopbackPhone.Next(phone.PcEvents, AuthErrorCode.NEED_PIN);
                // A single wrong PIN only fails that attempt; the next NEED_PIN accepts the right
                // PIN on the same bind.
                BackupAuth.Instance.certifyCenter.BindFrom(needPin.id, "5556");
                LoopbackPhone.Next(phone.PcEvents, AuthErrorCode.FAILED);
                needPin = LoopbackPhone.Next(phone.PcEvents, AuthErrorCode.NEED_PIN);
                BackupAuth.Instance.certifyCenter.BindFrom(needPin.id, "5555");
                AuthEventArgs bound = LoopbackPhone.Next(phone.PcEvents, AuthErrorCode.SUCCESSED);
                Assert.True(BackupAuth.Instance.certifyCenter.IsAuthorized(phone.Id, bound.sid));
            }
        }

        [Fact]
        public void AfterUnBindTheVerifyOfThePhoneIsRefusedAsNotBound()
        {
            using (LoopbackPhone phone = new LoopbackPhone("pair4-" + Guid.NewGuid().ToString("N")))
            {
                phone.Bind("7070");
                LoopbackPhone.Next(phone.PhoneEvents, AuthErrorCode.SUCCESSED);
                // Only the PC forgets the binding, so the phone still sends ValidateTo, and the PC
                // answers NOT_BIND to both sides.
                Assert.True(BackupAuth.Instance.certifyCenter.UnBind(phone.Id));

                phone.Auth.ValidateTo(new Address(LoopbackPhone.Ip, NetworkManager.TCP_PORT), phone.PcId);
                LoopbackPhone.Next(phone.PcEvents, AuthErrorCode.NOT_BIND);
                AuthEventArgs refused = LoopbackPhone.Next(phone.PhoneEvents, AuthErrorCode.NOT_BIND);
                Assert.False(BackupAuth.Instance.certifyCenter.IsAuthorized(phone.Id, refused.sid));
            }
        }
    }
}
