/*
 * Serves one accepted client socket with two BackgroundWorkers. The receiver reads each packet as
 * a 14-byte header followed by DataLen bytes of UTF-8 text and raises CommandReceived. The sender
 * polls the queue every 100 ms and writes the header and then the data. SendCommand only enqueues,
 * and WillDisconnect lets the sender close the socket once the queue is empty. When the receiver
 * stops, whether from a peer close, an error or a bad length, it closes the socket and raises
 * Disconnected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FenbeRia
{
    /// <summary>
    /// The server side of one DmTcpClient connection: reads header and data from the accepted
    /// socket and raises CommandReceived, and sends queued packets back.
    /// </summary>
    public class DmTcpServerClientManager
    {
        private Socket socket;
        private BackgroundWorker bwReceiver;
        private BackgroundWorker bwSender;
        /// <summary>
        /// Shared by SendCommand and the sender worker; every access is made under a lock on the
        /// queue itself.
        /// </summary>
        private Queue<DmTcpPacket> sentQueue = new Queue<DmTcpPacket>();
        private IPEndPoint remoteEp;

        public event CommandReceivedEventHandler CommandReceived;
        public event DisconnectedEventHandler Disconnected;

        public DmTcpServerClientManager(Socket clientSocket)
        {
            socket = clientSocket;
            // The endpoint is saved once, so RemoteClientIP still works for the disconnect log and
            // event after the socket has been closed.
            remoteEp = (IPEndPoint)socket.RemoteEndPoint;
        }

        /// <summary>
        /// Starts reading and sending; called once the owner has subscribed to the events, so that
        /// a packet the client sends at once is not raised to nobody.
        /// </summary>
        public void Start()
        {
            bwReceiver = new BackgroundWorker();
            bwReceiver.DoWork += new DoWorkEventHandler(bwReceiver_DoWork);
            bwReceiver.RunWorkerAsync();

            bwSender = new BackgroundWorker();
            bwSender.DoWork += new DoWorkEventHandler(bwSender_DoWork);
            bwSender.RunWorkerAsync();
        }

        public IPAddress RemoteClientIP
        {
            get { return remoteEp.Address; }
        }

        public int RemoteClientPort
        {
            get { return remoteEp.Port; }
        }

        /// <summary>
        /// When set, the connection is closed once the send queue is empty.
        /// </summary>
        public bool WillDisconnect { get; set; }

        private bool Connected
        {
            get { return socket.Connected; }
        }

        private void bwReceiver_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                while (true)
                {
                    byte[] headerBytes = ReceiveData(DmPacketHeader.HEADER_SIZE);
                    if (headerBytes == null)
                    {
                        break;
                    }
                    DmPacketHeader header = new DmPacketHeader(headerBytes);
                    // A negative length cannot be read. It is thrown as a protocol error, which
                    // ends the loop through the catch and drops the connection.
                    if (header.DataLen < 0)
                    {
                        throw new ProtocolViolationException("Invalid packet data length: " + header.DataLen);
                    }
                    // A DataLen of 0 returns an empty array at once, so the packet carries an
                    // empty string.
                    byte[] metaData = ReceiveData(header.DataLen);
                    if (metaData == null)
                    {
                        break;
                    }
                    IPAddress localIp = ((IPEndPoint)socket.LocalEndPoint).Address;
                    DmTcpPacket cmd = new DmTcpPacket(RemoteClientIP, localIp, header, Encoding.UTF8.GetString(metaData));
                    Logger.Instance.Debug(string.Format("Server receive DmTcpPacket From:{0} Size: {1}", RemoteClientIP, header.DataLen));
                    // Handlers run on this worker thread, and no further packet is read until they
                    // return.
                    OnCommandReceived(new CommandEventArgs(cmd));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.Message);
            }

            // Both a clean close and an exception reach this point, so Disconnected is raised once
            // per receiver run.
            Logger.Instance.Info("Client disconnected: " + RemoteClientIP);
            Disconnect();
            OnDisconnected(new TcpConnectionEventArgs(RemoteClientIP, RemoteClientPort));
        }

        /// <summary>
        /// Reads exactly length bytes; null when the peer closed the connection.
        /// </summary>
        private byte[] ReceiveData(int length)
        {
            byte[] data = new byte[length];
            int offset = 0;
            while (offset < length)
            {
                // Receive may return fewer bytes than asked for, so the loop keeps reading. A
                // return of 0 means the peer shut down its side.
                int received = socket.Receive(data, offset, length - offset, SocketFlags.None);
                if (received <= 0)
                {
                    return null;
                }
                offset += received;
            }
            return data;
        }

        private void bwSender_DoWork(object sender, DoWorkEventArgs e)
        {
            // The loop stops once the socket is no longer connected, including after the
            // receiver's Disconnect. Packets still queued at that point are dropped.
            while (Connected)
            {
                DmTcpPacket cmd = null;
                lock (sentQueue)
                {
                    if (sentQueue.Count > 0)
                    {
                        cmd = sentQueue.Dequeue();
                    }
                }

                if (cmd == null)
                {
                    // WillDisconnect is checked only when the queue is empty, so every packet
                    // enqueued before that is sent first.
                    if (WillDisconnect)
                    {
                        Disconnect();
                        break;
                    }
                    Thread.Sleep(100);
                    continue;
                }

                try
                {
                    // Header and data go out as two Send calls. If either fails, the error is
                    // logged, that packet is lost, and the loop continues.
                    socket.Send(cmd.CommandHeader.ConvertToBytes());
                    if (cmd.MetaData != null && cmd.MetaData.Length > 0)
                    {
                        socket.Send(Encoding.UTF8.GetBytes(cmd.MetaData));
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Debug(ex.Message);
                }
            }
        }

        /// <summary>
        /// Adds one packet to the send queue.
        /// </summary>
        public void SendCommand(DmTcpPacket cmd)
        {
            // A packet for a socket that is no longer connected is dropped without notice.
            if (Connected)
            {
                lock (sentQueue)
                {
                    sentQueue.Enqueue(cmd);
                }
            }
        }

        public bool Disconnect()
        {
            try
            {
                // Shutdown is skipped on an unconnected socket. Close runs either way, and any
                // exception makes the result false. Both workers may call this method.
                if (socket.Connected)
                {
                    socket.Shutdown(SocketShutdown.Both);
                }
                socket.Close();
            }
            catch
            {
                return false;
            }
            return true;
        }

        protected virtual void OnCommandReceived(CommandEventArgs e)
        {
            if (CommandReceived != null)
            {
                CommandReceived(this, e);
            }
        }

        protected virtual void OnDisconnected(TcpConnectionEventArgs e)
        {
            if (Disconnected != null)
            {
                Disconnected(this, e);
            }
        }
    }
}
