/*
 * Finds a peer's UDP port. DmUdpClient sends a one-byte probe to each candidate port from
 * DmUdpServer.GetPortArray, then waits on a background worker for a reply whose first four bytes
 * hold the port. The candidate ports come from a step value, which GetPortStep derives from an
 * SSID. Call StartClient first, poll GetPeerPort, which returns -1 until a reply arrives, and call
 * StopClient to end the wait.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.ComponentModel;

namespace FenbeRia
{
    public class DmUdpClient
    {
        /// <summary>
        /// Written by the worker thread and read by GetPeerPort on the caller's thread. -1 means no
        /// port has been received yet.
        /// </summary>
        private volatile int peerPort = -1;
        private bool running;
        private int step;
        private UdpClient udpClient;
        private IPAddress peerAddress;
        private readonly String IP_BROADCAST = "255.255.255.255";

        private BackgroundWorker task;

        public DmUdpClient(int step, string peerIp)
        {
            this.step = step;
            try
            {
                // A null or empty address falls back to the limited broadcast address. An address
                // that cannot be parsed leaves peerAddress null.
                if (string.IsNullOrEmpty(peerIp))
                    peerAddress = IPAddress.Parse(IP_BROADCAST);
                else
                    peerAddress = IPAddress.Parse(peerIp);
            }
            catch
            {
            }
        }

        public void StartClient()
        {
            task = new BackgroundWorker();
            task.WorkerSupportsCancellation = true;
            task.DoWork += new DoWorkEventHandler(PortGetWork);
            try
            {
                udpClient = new UdpClient();
            }
            catch
            {
            }
            running = true;
            task.RunWorkerAsync();
        }

        public void StopClient()
        {
            if (!running) return;
            // CancelAsync comes before Close. Closing the socket makes a blocked Receive throw,
            // and the loop then sees CancellationPending and exits.
            if (task.IsBusy)
                task.CancelAsync();
            if (udpClient != null) {
                udpClient.Close();
                udpClient = null;
            }
        }

        public int GetPeerPort()
        {
            return peerPort;
        }

        private void PortGetWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                loggers.loger.Instance.Debug("PortGetWork, sendRequest");
                SendRequest();
            }
            catch
            {
            }
            // Probes go out only once. The loop keeps receiving until a reply decodes to a port
            // other than -1 or the worker is cancelled.
            while (running && !task.CancellationPending)
            {
                try {
                    IPEndPoint ipe = new IPEndPoint(peerAddress, 0);
                    byte[] rcvBytes = udpClient.Receive(ref ipe);
                    parsePort(rcvBytes);
                    if (peerPort != -1) {
                        loggers.loger.Instance.Debug("got peerPort then exit" + peerPort);
                        break;
                    }
                }
                catch (Exception ex) {
                    // A reply shorter than four bytes makes parsePort throw and lands here, so
                    // that datagram is skipped and receiving continues.
                    loggers.loger.Instance.Debug("PortGetWork error,send request again" + ex.Message);
                    continue;
                }
            }
        }

        private void SendRequest()
        {
            int[] ports = DmUdpServer.GetPortArray(step);
            byte[] data = { 0x00 };
            foreach (int port in ports)
            {
                IPEndPoint ipe = new IPEndPoint(peerAddress, port);
                udpClient.Send(data, data.Length, ipe);
            }
        }

        private void parsePort(byte[] bytes)
        {
            // Reads the first four bytes as an Int32 in the machine's byte order and ignores any
            // further bytes.
            peerPort = BitConverter.ToInt32(bytes, 0);
        }
    }

    public class DmUdpServer
    {
        public static readonly int MAX_RECV_BUFFER = 128;
        public static readonly int DEFAULT_PORT = 31999;
        private static readonly int[] portArray = new int[] {
                32000, 35000, 40000, 45000, 50000, 55000, 22000, 25000, 10000, 15000
        };

        /// <summary>
        /// Sums the SSID's bytes under the system default encoding and returns the remainder modulo
        /// 5000, a step from 0 to 4999. For example, "ab" as ASCII gives 97 + 98 = 195.
        /// </summary>
        public static int GetPortStep(String ssid)
        {
            byte[] ssidByteArray = Encoding.Default.GetBytes(ssid);
            int sumOfBytes = 0;
            foreach (byte b in ssidByteArray) {
                sumOfBytes += b;
            }
            if (sumOfBytes < 0) {
                sumOfBytes = -sumOfBytes;
            }
            return sumOfBytes % 5000;
        }

        public static int[] GetPortArray(int step)
        {
            // Index 0 always holds DEFAULT_PORT unshifted, and each base port plus the step
            // follows it. With step 195 the array is 31999, 32195, 35195, …, 15195, and no entry
            // exceeds 59999.
            int[] array = new int[portArray.Length + 1];
            array[0] = DEFAULT_PORT;
            for (int i = 0; i < portArray.Length; i++) {
                array[i + 1] = portArray[i] + step;
            }
            return array;
        }
    }
}
