/*
 * Connects to a server over TCP on a background worker, then runs a receive loop on asynchronous
 * callbacks and a sender loop on a second worker, and queues a login request. Each incoming packet
 * is a fixed-size header followed by DataLen payload bytes, decoded as UTF-8 and raised through
 * CommandReceived before the next receive is started. Outgoing packets go into a queue that
 * callers and the sender loop share under a lock, and the loop writes each one's header and
 * payload to the socket. Setting WillDisconnect makes the sender close the socket once the queue
 * is empty. A receive failure raises ServerDisconnected and closes the socket.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.ComponentModel;
using System.Threading;
using System.IO;

namespace FenbeRia
{
	/// <summary>
	/// This class is the client class which is used to communicate with server or peer
    /// such as register login request or send file message.
	/// </summary>
	public class DmTcpClient
	{
        /// <summary>
        /// Carries the new socket and a wait handle into ConnectCallBack, so the connecting thread
        /// can wait for BeginConnect with a timeout.
        /// </summary>
        class ConnectState
        {
            public Socket sock;
            public ManualResetEvent waitEvent;
        }
        
        private Socket socket;
		private BackgroundWorker bwSender;		
		private IPEndPoint serverEp;
        /// <summary>
        /// Read by the sender loop, which clears it and disconnects only when it finds the queue
        /// empty.
        /// </summary>
        private bool willDisconnect = false;
        /// <summary>
        /// Filled by SendCommand and drained by the sender loop, always under a lock on the queue
        /// itself.
        /// </summary>
        private Queue<DmTcpPacket> sentQueue = new Queue<DmTcpPacket>();

        public event CommandReceivedEventHandler CommandReceived;
        public event DisconnectedEventHandler ServerDisconnected;

        public bool Connected
        {
            get { return ((socket != null) && socket.Connected); }
        }

        /// <summary>
        /// Returns the address given to the constructor, not the socket's remote endpoint;
        /// IPAddress.None while not connected.
        /// </summary>
        public System.Net.IPAddress ServerIp
        {
            get
            {
                if (Connected)
                {
                    return serverEp.Address;
                }

                return IPAddress.None;
            }
        }

        public bool WillDisconnect
        {
            get{ return willDisconnect; }
            set { willDisconnect = value; }
        }

        public int ServerPort
        {
            get
            {
                if (Connected)
                {
                    return serverEp.Port;
                }

                return -1;
            }
        }

        public IPAddress Ip
        {
            get
            {
                if (Connected)
                {
                    IPEndPoint localEp = (IPEndPoint)socket.LocalEndPoint;
                    return localEp.Address;
                }

                return IPAddress.None;
            }
        }

        /// <summary>
        /// Reads the socket's actual remote endpoint; the receive path uses it for packet sender
        /// addresses and disconnect events.
        /// </summary>
        public IPAddress RemoteIp
        {
            get
            {
                if (Connected)
                {
                    IPEndPoint serverEp = (IPEndPoint)socket.RemoteEndPoint;
                    return serverEp.Address;
                }

                return IPAddress.None;
            }
        }

        public int Port
        {
            get
            {
                if (Connected)
                {
                    IPEndPoint localEp = (IPEndPoint)socket.LocalEndPoint;
                    return localEp.Port;
                }

                return -1;
            }
        }

		public DmTcpClient(IPEndPoint server)
		{
			serverEp = server;
		}

		public DmTcpClient(IPAddress serverIp, int port)
		{
            serverEp = new IPEndPoint(serverIp, port);
		}
		
		/// <summary>
		/// Completion callback for BegineReceive, where buff is the header array passed as state.
		/// bytesRecv records the outcome: zero from EndReceive means the peer closed, and any
		/// exception forces it to zero. A value at or below zero at the end raises
		/// ServerDisconnected and closes the socket. The next receive is posted only after the
		/// handlers return, so packets are delivered one at a time, in order.
		/// </summary>
		private void ReadPacket(IAsyncResult ar)
		{
            int bytesRecv = -1;
			try
			{
                bytesRecv = socket.EndReceive(ar);
                if (bytesRecv > 0)
                {
                    byte[] buff = (byte[])ar.AsyncState;
                    // For example, with a 16-byte header of which 10 bytes arrived, ReceiveData(6)
                    // reads the other 6, which are copied in at offset 10.
                    if (bytesRecv < DmPacketHeader.HEADER_SIZE)
                    {
                        // The header came in pieces: read the rest of it.
                        byte[] rest = ReceiveData(DmPacketHeader.HEADER_SIZE - bytesRecv);
                        if (rest == null)
                        {
                            throw new SocketException((int)SocketError.ConnectionReset);
                        }
                        Array.Copy(rest, 0, buff, bytesRecv, rest.Length);
                    }
                    DmPacketHeader header = new DmPacketHeader(buff);
                    // A negative length is rejected before any payload is read.
                    if (header.DataLen < 0)
                    {
                        bytesRecv = 0;
                        throw new ProtocolViolationException("Invalid packet data length: " + header.DataLen);
                    }

                    // The local address matched to this remote address becomes the packet's target
                    // IP.
                    string ipStr = LocalIpManager.Instance.ChooseLocalIpByRemote(RemoteIp.ToString());
                    IPAddress ip = IPAddress.Parse(ipStr);
                    // Blocking read on the callback thread; a DataLen of zero yields an empty
                    // array and an empty metadata string.
                    byte[] metaData = ReceiveData(header.DataLen);
                    if (metaData == null)
                    {
                        bytesRecv = 0;
                        throw new SocketException((int)SocketError.ConnectionReset);
                    }
                    Logger.Instance.Debug(string.Format("Client receive DmTcpPacket From:{0} Size: {1}", ServerIp, header.DataLen));
                    string metaStr = System.Text.Encoding.UTF8.GetString(metaData);
                    DmTcpPacket cmd = new DmTcpPacket(RemoteIp, ip, header, metaStr);
                    OnCommandReceived(new CommandEventArgs(cmd));
                    BegineReceive();
                }
			}
			catch (Exception ex)
			{
                bytesRecv = 0;
                Logger.Instance.Error(ex.Message);
                Logger.Instance.Info("Disconnect from server: " + RemoteIp);
			}

            if (bytesRecv <= 0)
            {
                OnServerDisconnected(new TcpConnectionEventArgs(RemoteIp));
                Disconnect();
            }
		}

		/// <summary>
		/// Blocks until exactly length bytes have arrived, reading at most 8192 at a time, and
		/// returns null if Receive returns zero first. For length 20000 the reads ask for 8192,
		/// 8192 and then 3616. Socket exceptions propagate to the caller.
		/// </summary>
		private byte[] ReceiveData(int length)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				byte[] chunk = new byte[Math.Min(length, 8192)];
				while (ms.Length < length)
				{
					int count = (int)Math.Min(chunk.Length, length - ms.Length);
					int received = socket.Receive(chunk, 0, count, SocketFlags.None);
					if (received <= 0)
					{
						return null;
					}
					ms.Write(chunk, 0, received);
				}
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Posts an asynchronous read for one header, with the buffer passed as state for
		/// ReadPacket. A failure to start it is treated as a disconnect.
		/// </summary>
		private void BegineReceive()
		{
			try
			{
				byte[] header = new byte[DmPacketHeader.HEADER_SIZE];
				socket.BeginReceive(header, 0, DmPacketHeader.HEADER_SIZE, SocketFlags.None, new AsyncCallback(ReadPacket), header);
			}
			catch(Exception e)
			{
                Logger.Instance.Error(e.Message);
                Logger.Instance.Info("Disconnect from server: " + RemoteIp);
                OnServerDisconnected(new TcpConnectionEventArgs(RemoteIp));
                Disconnect();
			}
		}

		/// <summary>
		/// Sends at most one packet per pass while the socket reports connected, and sleeps 100 ms
		/// when there is nothing to send. A packet whose send fails is not put back in the queue.
		/// Exceptions are logged and the loop goes on.
		/// </summary>
		private void bwSender_DoWork(object sender, DoWorkEventArgs e)
		{			
			while(Connected)
			{
				try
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
                        // Because this check runs only when the queue is empty, packets queued
                        // before the flag was set are sent before the socket closes.
                        if(WillDisconnect)
                        {
                            WillDisconnect = false;
                            Disconnect();
                            break;
                        }
						else
                        Thread.Sleep(100);
						continue;
					}

					if (!SendCommandToServer(cmd))
					{
						continue;
					}
				}
				catch (Exception ex)
				{
                    Logger.Instance.Error(ex.Message);
				}
			}
		}

		/// <summary>
		/// Writes the header bytes, then the metadata as UTF-8 in a second Send, skipping the
		/// metadata when it is null or empty. DataLen comes from the caller's header and is not
		/// recalculated here. Any exception is logged and returns false.
		/// </summary>
		private bool SendCommandToServer(DmTcpPacket cmd)
		{
			try
			{
				byte[] _header = cmd.CommandHeader.ConvertToBytes();
				socket.Send(_header);
				if (cmd.MetaData != null && cmd.MetaData.Length > 0)
				{
					byte[] json = Encoding.UTF8.GetBytes(cmd.MetaData);

                    Logger.Instance.Debug(string.Format("cmd[{0}] src={1} dst={2}, pkt dst={3}",
                        cmd.CommandHeader.CmdType, cmd.SenderIp.ToString(), cmd.TargetIp.ToString(),
                        ServerIp.ToString()));
					socket.Send(json);
				}
				return true;
			}
			catch (Exception ex)
			{
                Logger.Instance.Debug(ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Create one backgroundWorker to connect to specific server.
		/// </summary>
		public void ConnectToServer()
		{
			// Returns at once; the connection attempts, the receive and sender loops and the login
			// request all run on this worker.
			BackgroundWorker tempBackgroundWorker = new BackgroundWorker();
			tempBackgroundWorker.DoWork += new DoWorkEventHandler(bwConnector_DoWork);
			tempBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bwConnector_RunWorkerCompleted);
			tempBackgroundWorker.RunWorkerAsync();
		}
		
		/// <summary>
		/// Disposes the worker; its Result is not read.
		/// </summary>
		private void bwConnector_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			((BackgroundWorker)sender).Dispose();
		}

        /// <summary>
        /// Sets the event only when EndConnect succeeds, so after a failed connect the waiting
        /// thread sits out its full timeout.
        /// </summary>
        private void ConnectCallBack(IAsyncResult asyncresult)
        {
            ConnectState myConnectState =
                    (ConnectState)asyncresult.AsyncState;
            try
            {
                //Finish the connection
                myConnectState.sock.EndConnect(asyncresult);
                //Signal the waiting thread
                myConnectState.waitEvent.Set();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.Message);
            }
        }

		/// <summary>
		/// Makes up to five attempts, each on a fresh socket. Off Windows XP it connects
		/// asynchronously and waits up to 5 seconds; if the socket is still not connected it is
		/// closed and a SocketException sends control to the retry handler. After the last failure
		/// Result is false. On success it starts the receive loop, then the sender worker, then
		/// queues the login.
		/// </summary>
		private void bwConnector_DoWork(object sender, DoWorkEventArgs e)
		{
			try
			{
                int retryCount = 5;
                while (retryCount > 0)
                {
                    try
                    {
                        socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        if (!Utilities.IsWindowsXp)
                        {
                            ConnectState myConnectState = new ConnectState();
                            // Created signaled and then reset, so the wait starts unsignaled.
                            myConnectState.waitEvent = new ManualResetEvent(true);
                            myConnectState.waitEvent.Reset();
                            myConnectState.sock = socket;
                            socket.BeginConnect(serverEp, new AsyncCallback(ConnectCallBack), myConnectState);
                            myConnectState.waitEvent.WaitOne(5 * 1000);
                            if (!Connected)
                            {
                                socket.Close();
                                socket = null;
                                throw new SocketException();
                            }
                        }
                        else
                        {
                            socket.Connect(serverEp);
                        }
                        // Setting the counter to zero ends the retry loop after a successful
                        // connect.
                        retryCount = 0;
                        Logger.Instance.Info(string.Format("Connected to {0}", serverEp.Address));
                    }
                    catch (Exception ex)
                    {
                        // Starting from 5, the fifth failure brings the count to zero and ends
                        // with Result false.
                        --retryCount;
                        Logger.Instance.Error(string.Format("Connect to {0} failed ({1}), retrying...",
                            serverEp.Address, ex.Message));
                        if (retryCount == 0)
                        {
                            e.Result = false;
                            return;
                        }
                    }
                }

                e.Result = true;
				
				BegineReceive();

				bwSender = new BackgroundWorker();
				bwSender.WorkerSupportsCancellation = true;
				bwSender.DoWork += new DoWorkEventHandler(bwSender_DoWork);
				bwSender.RunWorkerAsync();
				// Runs after the sender worker starts, so the queued login is picked up by the
				// running loop.
				DoSendLoginRequestToHost();
			}
			catch(SocketException sockEx)
			{
				Console.WriteLine(sockEx.Message);
				e.Result = false;
				return;
			}
			catch
			{
				e.Result = false;
				return;
			}
		}

		#region Custom Methods

        /// <summary>
        /// This is the login callback method. It will send login request packet to server
        /// when the connection is done successlly.
        /// </summary>
        public void DoSendLoginRequestToHost()
		{
            // Builds a login packet from the local user matched to the server address and queues
            // it rather than sending it directly. Any exception, such as a missing local user, is
            // only logged.
            try
            {
                Logger.Instance.Info("DoSendLoginRequestToHost() ");

                DmUserHandle localUser = DmUserHandleManager.Instance.GetLocalUserByRemote(ServerIp.ToString());
                string localUserJson = localUser.ConvertToJsonString(false);
                byte[] json = System.Text.Encoding.UTF8.GetBytes(localUserJson);
                DmPacketHeader header = new DmPacketHeader();
                header.CmdType = (int)DmTcpCmdType.TCP_CMD_LOGIN_REQUEST;
                header.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
                // This is the UTF-8 byte count, which matches the bytes SendCommandToServer writes
                // after the header, not the string's character count.
                header.DataLen = json.Length;
                header.IpAddr = Utilities.IPGen(ServerIp);
                DmTcpPacket loginRequestCmd = new DmTcpPacket(
                    IPAddress.Parse(localUser.IpAddr), ServerIp, header, localUserJson);
                SendCommand(loginRequestCmd);
            }
            catch(Exception ex)
            {
                Logger.Instance.Error("DoSendLoginRequestToHost(), " + ex.Message);
            }
		}

		/// <summary>
		/// Add one tcp packet into sentQueue.
		/// </summary>
		public void SendCommand(DmTcpPacket cmd)
		{
			// Packets offered while the socket is not connected are dropped without notice.
			if (socket != null && socket.Connected)
			{
				lock (sentQueue)
				{
					sentQueue.Enqueue(cmd);
				}
			}
		}

		/// <summary>
		/// Disconnect from server.
		/// </summary>
		public bool Disconnect()
		{
			// Shuts down both directions and closes. Returns true if the socket was already closed
			// or missing, and false only if shutdown or close throws. Once closed, Connected is
			// false, so the sender loop stops.
			if (socket != null && socket.Connected)
			{
				try
				{
					socket.Shutdown(SocketShutdown.Both);
					socket.Close();
					return true;
				}
				catch
				{
					return false;
				}
			}
            return true;
		}

		#endregion

        /// <summary>
        /// Called on the receive callback thread, so handlers delay the next read.
        /// </summary>
        protected virtual void OnCommandReceived(CommandEventArgs e)
        {
            if (CommandReceived != null)
            {
                CommandReceived(this, e);
            }
        }

        /// <summary>
        /// Raised from the receive path before the socket is closed.
        /// </summary>
        protected virtual void OnServerDisconnected(TcpConnectionEventArgs e)
        {
            if (ServerDisconnected != null)
            {
                ServerDisconnected(this, e);
            }
        }
	}
}
