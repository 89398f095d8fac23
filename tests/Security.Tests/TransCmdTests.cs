/*
 * Runs the TransCmd UDP command server against itself on one free port. A command it sends to its
 * own port must reach OnCmdEvent as JSON. A datagram sent after stop must raise nothing, and a
 * second start must bind again and receive.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using TransCmd;
using Xunit;

namespace Security.Tests
{
    public class TransCmdTests
    {
        [Fact]
        public void SentCommandArrivesThroughOnCmdEventStopEndsThatServerAndStartBindsAgain()
        {
            int port = TestPorts.FreeUdp();
            CmdServer.CreateInstance(port);
            BlockingMessages received = new BlockingMessages();
            // Each message the server raises is queued so that Take below can wait for it.
            CmdServer.Instance.OnCmdEvent += new CmdServer.CmdEvent(received.Add);
            CmdServer.Instance.start();

            CmdServer.Instance.SendCmdToRemote(port, TransCmdType.CMDTYPE_SET_LANGUAGE, "en-us");
            JObject cmd = JObject.Parse(received.Take(5000));
            // The sender used CMDTYPE_SET_LANGUAGE, and the received type field must equal
            // changelang's number.
            Assert.Equal((int)TransCmdType.changelang, (int)cmd["type"]);
            Assert.Equal("en-us", (string)cmd["data"]);

            CmdServer.Instance.stop();
            using (UdpClient other = new UdpClient())
            {
                // A raw JSON datagram from a separate socket, sent to the port after stop.
                byte[] late = Encoding.UTF8.GetBytes("{\"type\":4,\"data\":\"true\"}");
                other.Send(late, late.Length, new IPEndPoint(IPAddress.Loopback, port));
            }
            // A second of silence shows that the stopped server raised nothing for the late
            // datagram.
            Assert.Null(received.Take(1000));

            // A start after stop binds the port again and receives.
            CmdServer.Instance.start();
            CmdServer.Instance.SendCmdToRemote(port, TransCmdType.CMDTYPE_SET_TOPMOST, "true");
            Assert.Equal("true", (string)JObject.Parse(received.Take(5000))["data"]);
            CmdServer.Instance.stop();
        }
    }
}
