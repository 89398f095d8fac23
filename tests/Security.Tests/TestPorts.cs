/*
 * Helpers shared by the tests: TestPorts finds loopback ports that are free at the moment of
 * asking, and BlockingMessages hands strings from an event handler to a test that waits with a
 * timeout.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Security.Tests
{
    static class TestPorts
    {
        public static int FreeUdp()
        {
            using (UdpClient c = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Binding port 0 lets the system pick a free port. The socket closes on return, so
                // the port is only known to have been free at that moment.
                return ((IPEndPoint)c.Client.LocalEndPoint).Port;
            }
        }

        public static int FreeTcp()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>Collects messages from another thread; Take waits for the next one or gives null.</summary>
    class BlockingMessages
    {
        private readonly BlockingCollection<string> items = new BlockingCollection<string>();

        public void Add(string msg)
        {
            items.Add(msg);
        }

        public string Take(int timeoutMs)
        {
            string msg;
            // TryTake gives false when nothing arrives within timeoutMs, and that becomes null.
            return items.TryTake(out msg, timeoutMs) ? msg : null;
        }
    }
}
