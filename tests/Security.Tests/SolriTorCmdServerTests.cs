/*
 * Drives the SolriTor command server over loopback TCP and also calls a few of the service's
 * helpers directly. A class fixture starts one CmdServer on a port from TestPorts, points the
 * static SERVICE_PORT at it and waits until connections are accepted. Each test then opens its own
 * TcpClient through Connect. Send writes one JSON command framed by JObjectToBytes and reads back
 * exactly PKT_LEN bytes, so every exchange assumes fixed-size frames in both directions. The
 * server's state is process-wide, and the shared "SolriTor" collection keeps these tests from
 * running alongside the DHCP tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using SolriTor;
using Xunit;

namespace Security.Tests
{
    /// <summary>One command server on a free loopback port for the class; the service's state is process-wide.</summary>
    public class SolriTorServerFixture : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the folder from before
        /// Start and the constructor can restore it afterwards.
        /// </summary>
        private readonly string cwd = Directory.GetCurrentDirectory();
        private readonly CmdServer server = new CmdServer();
        /// <summary>
        /// A loopback port that was free when probed; FreeTcp releases it before returning so that
        /// the server can bind it.
        /// </summary>
        public readonly int Port = TestPorts.FreeTcp();

        public SolriTorServerFixture()
        {
            // Set before Start, because the tests connect to Port and the server has to read this
            // static value when it starts.
            CmdServer.SERVICE_PORT = Port;
            server.Start();
            // Start moves the process into the program's folder; other tests run in this process.
            Directory.SetCurrentDirectory(cwd);
            // Polls up to 100 times, 100 ms apart (about 10 seconds). The first accepted
            // connection returns from the constructor; if none is accepted, construction still
            // completes.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    // The probe connection is closed at once; it only shows that the listener is
                    // up.
                    using (new TcpClient("127.0.0.1", Port))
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

        public void Dispose()
        {
            server.Stop();
            // Puts the static back to 7980 so that code reading it after this class does not see
            // the fixture's port.
            CmdServer.SERVICE_PORT = 7980;
        }
    }

    /// <summary>
    /// Sharing this collection with SolriTorSimpleDhcpTests stops xUnit from running the two
    /// classes in parallel.
    /// </summary>
    [Collection("SolriTor")]
    public class SolriTorCmdServerTests : IClassFixture<SolriTorServerFixture>
    {
        private readonly SolriTorServerFixture fixture;

        public SolriTorCmdServerTests(SolriTorServerFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Encodes the command into one frame and writes the whole buffer but reads nothing back,
        /// which is what the no-result case needs.
        /// </summary>
        private static void Write(NetworkStream stream, JObject cmd)
        {
            byte[] buf;
            CmdServer.JObjectToBytes(cmd, out buf);
            stream.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Loops because a TCP Read may return fewer bytes than asked for. A zero-byte read means
        /// the server closed the connection, and it fails the test instead of spinning. The full
        /// frame must then decode through BytesToJObject.
        /// </summary>
        private static JObject Read(NetworkStream stream)
        {
            byte[] buf = new byte[CmdServer.PKT_LEN];
            int got = 0;
            while (got < buf.Length)
            {
                int n = stream.Read(buf, got, buf.Length - got);
                Assert.True(n > 0, "connection closed");
                got += n;
            }
            JObject reply;
            Assert.True(CmdServer.BytesToJObject(buf, out reply));
            return reply;
        }

        /// <summary>
        /// One request and one reply. If it is used for a command that gets no reply, Read blocks
        /// until the 60-second timeout.
        /// </summary>
        private JObject Send(TcpClient client, JObject cmd)
        {
            NetworkStream stream = client.GetStream();
            Write(stream, cmd);
            return Read(stream);
        }

        private TcpClient Connect()
        {
            TcpClient client = new TcpClient("127.0.0.1", fixture.Port);
            // Bounds a Read that never gets an answer, so a missing reply fails the test instead
            // of hanging it.
            client.ReceiveTimeout = 60000;
            return client;
        }

        private static JObject Cmd(int cmd)
        {
            return new JObject { { CmdServer.CMD_KEY, cmd } };
        }

        [Fact]
        public void Frames_without_a_command_are_answered_with_their_error()
        {
            using (TcpClient client = Connect())
            {
                NetworkStream stream = client.GetStream();
                byte[] bad = new byte[CmdServer.PKT_LEN];
                stream.Write(bad, 0, bad.Length);
                Assert.Equal("parse packet error", (string)Read(stream)["MSG"]);

                // This frame decodes as JSON but lacks CMD_KEY.
                JObject noCmd = Send(client, new JObject { { "SSID", "x" } });
                Assert.Equal(1, (int)noCmd["RESULT"]);
                Assert.Equal("no CMD", (string)noCmd["MSG"]);

                JObject unknown = Send(client, Cmd(99));
                Assert.Equal(1, (int)unknown["RESULT"]);
                Assert.Equal("not implement", (string)unknown["MSG"]);

                // A command flagged for no result gets no reply; the next one on the connection does.
                JObject quiet = Cmd(99);
                quiet.Add(CmdServer.CMD_NO_RESULT, 1);
                Write(stream, quiet);
                // If the quiet command had produced a frame, this Read would pick it up and MSG
                // would be "not implement", so this check shows that nothing was sent for it.
                JObject reset = Send(client, Cmd(CmdServer.CMD_RESET_NETWORK));
                Assert.Equal("reset network ok", (string)reset["MSG"]);
            }
        }

        [Fact]
        public void Ics_commands_queue_their_work_and_the_status_follows()
        {
            using (TcpClient client = Connect())
            {
                JObject status = Send(client, Cmd(CmdServer.CMD_QUERY_ICS_STATUS));
                Assert.Equal(0, (int)status["RESULT"]);
                Assert.Equal(CmdClient.ICS_CLOSED, (int)status["CODE"]);

                Assert.Equal(CmdClient.ICS_OPENING, (int)Send(client, Cmd(CmdServer.CMD_OPEN_ICS))["CODE"]);
                Assert.Equal(CmdClient.ICS_CLOSING, (int)Send(client, Cmd(CmdServer.CMD_CLOSE_ICS))["CODE"]);

                // Starts at -1 so the loop runs at least once. It polls every 200 ms for up to 100
                // tries (about 20 seconds) until the queued close reports ICS_CLOSED.
                int code = -1;
                for (int i = 0; i < 100 && code != CmdClient.ICS_CLOSED; i++)
                {
                    Thread.Sleep(200);
                    code = (int)Send(client, Cmd(CmdServer.CMD_QUERY_ICS_STATUS))["CODE"];
                }
                Assert.Equal(CmdClient.ICS_CLOSED, code);
            }
        }

        [Fact]
        public void Hotspot_start_fails_without_wlanapi_and_stop_succeeds()
        {
            using (TcpClient client = Connect())
            {
                JObject start = Cmd(CmdServer.CMD_START_HOTSPOT);
                start.Add(CmdServer.SSID_KEY, "TestNet");
                start.Add(CmdServer.PASS_KEY, "12345678");
                JObject started = Send(client, start);
                Assert.Equal(CmdServer.RESULT_ERR, (int)started["RESULT"]);
                Assert.Equal("start hostednetwork failed. see solritor.log", (string)started["MSG"]);

                JObject stopped = Send(client, Cmd(CmdServer.CMD_STOP_HOTSPOT));
                Assert.Equal(CmdServer.RESULT_OK, (int)stopped["RESULT"]);
            }
        }

        [Fact]
        public void Install_update_runs_the_package_once_no_Raltero_process_remains()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string raltero = Path.Combine(dir, "Raltero.exe");
            string package = Path.Combine(dir, "update.sh");
            string ran = Path.Combine(dir, "ran");
            // Copying /bin/sleep gives a real process running under that file name.
            File.Copy("/bin/sleep", raltero);
            File.WriteAllText(package, "#!/bin/sh\ntouch '" + ran + "'\n");
            // Both files need the execute bit, and WaitForExit makes sure chmod has finished
            // before either is started.
            Process.Start("chmod", "+x '" + raltero + "' '" + package + "'").WaitForExit();
            try
            {
                // The argument 3 keeps the process alive for about three seconds.
                using (Process running = Process.Start(raltero, "3"))
                {
                    CmdClient client = new CmdClient();
                    client.CreateConnection();
                    // A package path that does not exist is refused, while the real one is
                    // accepted.
                    Assert.False(client.InstallUpdate(package + ".missing"));
                    Assert.True(client.InstallUpdate(package));
                    client.CloseConnection();

                    // At 1.5 seconds the process is still alive and the marker is absent, so the
                    // package has not run while the process lives.
                    Thread.Sleep(1500);
                    Assert.False(running.HasExited);
                    Assert.False(File.Exists(ran));
                    running.WaitForExit();
                }
                // Polls up to 50 times, 100 ms apart, for the marker that the package touches once
                // it is released.
                for (int i = 0; i < 50 && !File.Exists(ran); i++)
                    Thread.Sleep(100);
                Assert.True(File.Exists(ran));
            }
            finally
            {
                // Removes the folder and the marker even when an assertion fails.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void Interface_commands_succeed_only_where_no_wmi_is_needed()
        {
            // First throws if the host has no loopback interface, which fails the test before any
            // command is sent.
            NetworkInterface lo = NetworkInterface.GetAllNetworkInterfaces()
                .First(ni => ni.NetworkInterfaceType == NetworkInterfaceType.Loopback);
            using (TcpClient client = Connect())
            {
                JObject present = Cmd(CmdServer.CMD_SET_STATIC_IP);
                present.Add(CmdServer.IP_ADDRESS, "127.0.0.1");
                present.Add(CmdServer.INTERFACE_NAME_KEY, lo.Name);
                Assert.Equal(CmdServer.RESULT_OK, (int)Send(client, present)["RESULT"]);

                JObject other = Cmd(CmdServer.CMD_SET_STATIC_IP);
                other.Add(CmdServer.IP_ADDRESS, "127.0.0.77");
                other.Add(CmdServer.INTERFACE_NAME_KEY, lo.Name);
                Assert.Equal(CmdServer.RESULT_ERR, (int)Send(client, other)["RESULT"]);

                JObject dynamicIp = Cmd(CmdServer.CMD_SET_DYNAMIC_IP);
                dynamicIp.Add(CmdServer.INTERFACE_NAME_KEY, lo.Name);
                Assert.Equal(CmdServer.RESULT_ERR, (int)Send(client, dynamicIp)["RESULT"]);

                JObject wlan = Cmd(CmdServer.CMD_SET_WLAN_INTF);
                wlan.Add(CmdServer.INTERFACE_NAME_KEY, lo.Name);
                wlan.Add(CmdServer.OP_CODE, 1);
                wlan.Add(CmdServer.OP_DATA, 0);
                Assert.Equal(CmdServer.RESULT_ERR, (int)Send(client, wlan)["RESULT"]);
            }
        }

        [Fact]
        public void Monitor_and_repair_commands_answer_when_done()
        {
            using (TcpClient client = Connect())
            {
                Assert.Equal("StartMonitor() end", (string)Send(client, Cmd(CmdServer.CMD_START_MONITOR))["MSG"]);
                Assert.Equal("StopMonitor() end", (string)Send(client, Cmd(CmdServer.CMD_STOP_MONITOR))["MSG"]);
                JObject repaired = Send(client, Cmd(CmdServer.CMD_AUTO_REPAIR));
                Assert.Equal(CmdServer.RESULT_OK, (int)repaired["RESULT"]);
                Assert.Equal("ResetEnvironment() end", (string)repaired["MSG"]);
            }
        }

        [Fact]
        public void Connection_changes_are_forwarded_and_refreshed()
        {
            int events = 0;
            NetworkDispatcher dispatcher = new NetworkDispatcher((s, e) =>
            {
                Assert.Equal(NetworkEvent.PROPERTY_CHANGE_CONNECTION, e.code);
                events++;
            });
            // Connection together with another property flag (0x10, category).
            dispatcher.NetworkPropertyChanged(Guid.NewGuid(), (NETWORKLIST.NLM_NETWORK_PROPERTY_CHANGE)0x11);
            // Exactly one event, so the extra category flag does not raise a second one.
            Assert.Equal(1, events);

            // A connection whose adapter has no network interface refreshes without throwing.
            NetConnectionProperty unmatched = new NetConnectionProperty(new NetworkAdapter());
            // Passed by ref so Refresh can update the value; with a default adapter no interface
            // matches, and iNetConn stays null.
            ConnectionManager.Refresh(ref unmatched);
            Assert.Null(unmatched.iNetConn);
        }

        [Fact]
        public void Administrators_are_read_from_the_net_localgroup_list()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            // Kept so the finally block can restore PATH for the rest of the process.
            string path = Environment.GetEnvironmentVariable("PATH");
            // As Windows prints it; the command closes its output a moment before it exits.
            File.WriteAllText(Path.Combine(dir, "net"), "#!/bin/sh\nprintf '" +
                "Alias name     administrators\\r\\nComment        Administrators\\r\\n\\r\\nMembers\\r\\n\\r\\n" +
                "-------------------------------------------------------------------------------\\r\\n" +
                "Administrator\\r\\njohn-doe\\r\\nThe command completed successfully.\\r\\n\\r\\n'\nexec >&-\nsleep 0.5\n");
            Process.Start("chmod", "+x '" + Path.Combine(dir, "net") + "'").WaitForExit();
            // Prepending puts the fake ahead of any other net on PATH.
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try
            {
                Assert.True(DiagnosticTool.IsAdministratorGroup("Administrator"));
                Assert.True(DiagnosticTool.IsAdministratorGroup("john-doe"));
                // Members is a heading above the separator, not a listed name.
                Assert.False(DiagnosticTool.IsAdministratorGroup("Members"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(dir, true);
            }
        }
    }
}
