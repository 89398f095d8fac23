/*
 * Finds other instances of the program on the local networks over UDP and handles the packets they
 * send. A single UdpClient bound to UDP_LISTEN_PORT receives through a self-renewing asynchronous
 * callback. That callback sorts each packet into control messages, probes, probe responses and
 * invite commands, and probes and responses add users to DmWlanUserManager. A scan worker sends a
 * broadcast probe and then a probe to every host address on each local subnet, repeating every
 * fifteen seconds, while a beacon worker drops users not heard from for DIE_TIME milliseconds.
 * StopWlanListener and the receive callback share listenClient under lock(this).
 */
using System;
using System.Collections.Generic;

using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Threading;

using Newtonsoft.Json.Linq;

namespace FenbeRia 
{
	/// <summary>
	/// Wlan operation manager (singleton)
	/// </summary>
	public class WlanManager
	{
		private static readonly WlanManager instance = new WlanManager();

		/// <summary>
		/// Used both as the local bind port and as the destination port of every send, so all peers
		/// must listen on the same port.
		/// </summary>
		public const int UDP_LISTEN_PORT = 21346;

		/// <summary>
		/// Matches four dot-separated groups of one to three digits without checking that each is
		/// at most 255, so it only screens out names and malformed text.
		/// </summary>
		private readonly string IP_REGEX = "^(\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}\\.)(\\d{1,3})$";
		private readonly string IP_BROADCAST = "255.255.255.255";
		/// <summary>
		/// Milliseconds a user may stay silent before the beacon worker removes it; passed to that
		/// worker as its argument.
		/// </summary>
		private readonly long DIE_TIME = 20000;

		private readonly BackgroundWorker wlanScanWorker = new BackgroundWorker();
		private readonly BackgroundWorker wlanBeaconTimerWorker = new BackgroundWorker();

		private UdpClient listenClient = null;
		/// <summary>
		/// Both workers are added in the constructor so one loop can switch on cancellation support
		/// for each of them.
		/// </summary>
		private List<BackgroundWorker> workers = new List<BackgroundWorker>();

		/// <summary>
		/// Time of the last scan report, compared against Utilities.CurrentTimeMillis to throttle
		/// reports.
		/// </summary>
		private long lastReportTime;

		public List<BackgroundWorker> Workers 
		{
			get { return workers; }
			set { workers = value; }
		}

		/// <summary>
		/// Set only when a scan starts and cleared when it is stopped. It is read by
		/// OnSendProbePacketDone from both the scan worker and the receive callback.
		/// </summary>
		private WlanScanCompleteDelegate OnWlanScanComplete { get; set; } 

		public enum WlanUserScanResult 
		{
			BroadcastComplete = 0,
			ProbeComplete = 1
		}

		public delegate void WlanScanCompleteDelegate(WlanUserScanResult result);

		#region Singleton

		private WlanManager() 
		{  
			Workers.Add(wlanScanWorker);  
			Workers.Add(wlanBeaconTimerWorker);

			wlanScanWorker.DoWork += new DoWorkEventHandler(WlanScanWorkerDoWork);
			wlanBeaconTimerWorker.DoWork += new DoWorkEventHandler(WlanBeaconTimerWorkerDoWork);

			foreach (BackgroundWorker worker in Workers) 
			{
				worker.WorkerSupportsCancellation = true;
			}
		}

		public static WlanManager Instance 
		{
			get { return instance; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Starts the wlan listener.
		/// </summary>
		/// <returns><see langword="true"/> if succeed, <see langword="false"/> otherwise.</returns>
		public bool StartWlanListener() 
		{
			// Calling again while a listener exists does nothing and reports success.
			if (listenClient != null) 
			{
				return true;
			}

			try 
			{
				IPEndPoint ipep = new IPEndPoint(IPAddress.Any, UDP_LISTEN_PORT);
				listenClient = new UdpClient(ipep);
                Socket soc = listenClient.Client;
                // On Windows NT platforms the socket gets this I/O control code with a four-byte
                // input before any receive is posted.
                int SIO_UDP_CONNRESET = -1744830452;
                byte[] inpOption = new byte[4] { 0, 0, 0, 0 };
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) soc.IOControl(SIO_UDP_CONNRESET, inpOption, null);

                listenClient.EnableBroadcast = true;

                // Only one receive is outstanding at a time; UdpReceiveCallback posts the next one
                // after handling each packet.
                listenClient.BeginReceive(new AsyncCallback(UdpReceiveCallback), null);
			} 
			catch (SocketException e) 
			{
				// A bind failure, such as the port already being in use, leaves no listener
				// behind, so a later call can try again.
				Logger.Instance.Error(e.ErrorCode + e.Message);
				listenClient = null;
				return false;
			}

			// Still busy after a stop and a quick restart: the worker then goes on.
			if (!wlanBeaconTimerWorker.IsBusy)
			{
				// The beacon worker starts only after the socket is bound and receives DIE_TIME as
				// its argument.
				wlanBeaconTimerWorker.RunWorkerAsync(DIE_TIME);
			}

			return true;
		}

		public void StopWlanListener() 
		{
			// The beacon worker acts on this request only once listenClient is null as well, which
			// the lines below bring about.
			wlanBeaconTimerWorker.CancelAsync();

			if (listenClient != null) 
			{
				// Cleared before the close, which completes the pending receive at once: its
				// callback must not begin another one on the closed socket.
				UdpClient closing = listenClient;
				lock (this)
				{
					listenClient = null;
				}
				closing.Client.Close();
			}
		}

		public bool WlanListenerRunning 
		{
			get 
			{
				// Reflects only whether listenClient is set, so it turns false as soon as
				// StopWlanListener clears the field, before the socket is closed.
				if (listenClient == null) 
				{
					return false;
				}

				return true;
			}
		}

		public void StartWlanScan(WlanScanCompleteDelegate cb) 
		{
			// A call while a scan is running is ignored, including its callback, so the first
			// caller's callback stays in place.
			if (!wlanScanWorker.IsBusy) 
			{
				OnWlanScanComplete = cb;
				wlanScanWorker.RunWorkerAsync(UDP_LISTEN_PORT);
			}
		}

		public void StopWlanScan() 
		{
			if (wlanScanWorker.IsBusy) 
			{
                // Cleared before cancelling, so the ProbeComplete report the worker still makes on
                // its way out reaches no one.
                OnWlanScanComplete = null;
				wlanScanWorker.CancelAsync();
			}
		}

        private void OnSendProbePacketDone(WlanUserScanResult result) 
		{
            // Reports at most once per 3000 ms, and dropped reports are not queued. For example, a
            // report at t=0 is passed on, one at t=2000 is dropped and one at t=3500 is passed on.
            long currentTime = Utilities.CurrentTimeMillis();
            if (currentTime - lastReportTime > 3000)
            {
                lastReportTime = currentTime;
                // Copied to a local first because StopWlanScan can clear the property from another
                // thread between the check and the call.
                WlanScanCompleteDelegate cb = OnWlanScanComplete;
                if (cb != null)
                {
                    cb(result);
                }
            }
		}

        private bool InRalteroAp(String ip)
        {
            // True when the local address chosen to reach ip is one fixed address; callers then
            // refuse to add that peer.
            String localIp = LocalIpManager.Instance.ChooseLocalIpByRemote(ip);
            if (localIp == "192.168.137.1")
            {
                return true;
            }
            return false;
        }

		private void WlanScanWorkerDoWork(object sender, DoWorkEventArgs e) 
		{
			Logger.Instance.Debug("Enter WlanScanWorkerDoWork");
			BackgroundWorker worker = sender as BackgroundWorker;

			while (true) 
			{
				if (worker.CancellationPending) 
				{
					e.Cancel = true;
					break;
				}

                // While this machine is not of client hotspot type and already has remote users,
                // the scan idles in five one-second steps and sends nothing. A cancel during that
                // wait ends the loop at its top check.
                if (DmUserHandleManager.Instance.HotspotMeType != HotspotType.CLIENT_TYPE && DmUserHandleManager.Instance.RemoteUserList.Count > 0)
                {
                    for (int j = 0; j < 5; j++)
                    {
                        if (worker.CancellationPending)
                        {
                            e.Cancel = true;
                            break;
                        }
                        Thread.Sleep(1000);
                    }
                    continue;
                }

                //获取电脑上的可用ip地址
                string[] localLanIps = LocalIpManager.Instance.GetLocalLanIp();

                //发送广播包
                foreach (string ip in localLanIps)
                {
                    //192.168.137.1
                    if (ip == "192.168.137.1")
                    {
                        // The same fixed address tested in InRalteroAp is skipped here and in the
                        // sweep below.
                        continue;
                    }

                    // One broadcast per local interface, each carrying the user record for that
                    // interface's address.
                    SendProbePacket(UDPPacketType.Probe, IP_BROADCAST, ip);
                }

                // Reported as soon as the broadcasts are sent; replies arrive through the receive
                // callback and make their own reports.
                OnSendProbePacketDone(WlanUserScanResult.BroadcastComplete);

                foreach (string ip in localLanIps)
                {
                    if (worker.CancellationPending)
                    {
                        e.Cancel = true;
                        break;
                    }
                    //192.168.137.1
                    if (ip == "192.168.137.1")
                    {
                        continue;
                    }

                    //发送探测包
                    int lastDotIndex = ip.LastIndexOf(".");
                    // Keeps everything up to and including the last dot. The loop then appends 1
                    // to 254, so a local address ending in .5 probes every other host on that
                    // subnet.
                    string ipPrefix = ip.Substring(0, lastDotIndex + 1);

                    for (int i = 1; i < 255; i++)
                    {
                        if (worker.CancellationPending)
                        {
                            e.Cancel = true;
                            // This break leaves only the host loop; the outer loop and the wait
                            // below test the flag again, and the while loop ends at its top check.
                            break;
                        }
                        String remoteIp = ipPrefix + i.ToString();
                        if (remoteIp == ip)
                        {
                            continue;
                        }

                        SendProbePacket(UDPPacketType.Probe, remoteIp, ip);
                        // The 20 ms gap makes one sweep of 253 addresses take about five seconds
                        // per local interface.
                        Thread.Sleep(20);
                    }
                }

                OnSendProbePacketDone(WlanUserScanResult.ProbeComplete);

				// Waits fifteen seconds between rounds, in one-second steps, so a cancel request
				// is seen within about a second.
				for (int i = 0; i < 15; i++) 
				{
					if (worker.CancellationPending) 
					{
						e.Cancel = true;
						break;
					}
					Thread.Sleep(1000);
				}
			}
			Logger.Instance.Info("Exit WlanScanWorkerDoWork");
		}

		private void WlanListenWorkerDoWork(object sender, DoWorkEventArgs e) 
		{
			Logger.Instance.Debug("Enter WlanListenWorkerDoWork");

			while (true) 
			{
				try 
				{
					var ipep = new IPEndPoint(IPAddress.Any, (int)e.Argument);
		   
					byte[] receiveBytes = listenClient.Receive(ref ipep);
					HandleReceivePacket(receiveBytes, ipep);
				} 
				catch (SocketException se) 
				{
					Logger.Instance.Error(se.ErrorCode + ", " + se.Message);
					break;
				}
				catch (Exception ex) 
				{
					Logger.Instance.Error(ex.Message);
				}
			}
			Logger.Instance.Debug("Exit WlanListenWorkerDoWork");
		}

		/// <summary>
		/// Callback function invoked on every UDP packet arrival.
		/// </summary>
		/// <param name="ar"></param>
		private void UdpReceiveCallback(IAsyncResult ar) 
		{
			// A callback that fires after StopWlanListener cleared the field neither reads the
			// packet nor posts another receive.
			if (listenClient == null) 
			{
				return;
			}

			try 
			{
				IPEndPoint ipep = new IPEndPoint(IPAddress.Any, UDP_LISTEN_PORT);
		   
				// If the socket was closed in between, EndReceive throws and the catches below
				// only log it.
				byte[] receiveBytes = listenClient.EndReceive(ar, ref ipep);
				// Packets are handled on the callback thread before the next receive is posted, so
				// a slow handler delays further reception.
				HandleReceivePacket(receiveBytes, ipep);

			} 
			catch (SocketException se) 
			{
				Logger.Instance.Error(se.ErrorCode + ", " + se.Message);
			}
			catch (Exception ex) 
			{
				Logger.Instance.Error(ex.Message);
			} 
			finally 
			{
				// Under the lock StopWlanListener clears the listener in, so that it is not closed
				// between the check and the call.
				lock (this)
				{
					if (listenClient != null) 
					{
						// Exceptions from the steps above still reach this point, so one bad
						// packet does not stop listening.
						listenClient.BeginReceive(new AsyncCallback(UdpReceiveCallback), null);
					}
				}
			}
		}

		private void WlanBeaconTimerWorkerDoWork(object sender, DoWorkEventArgs e) 
		{
			Logger.Instance.Debug("Enter WlanBeaconTimerWorkerDoWork");
			BackgroundWorker worker = sender as BackgroundWorker;
			// DIE_TIME arrives as a boxed long, so the unboxing cast needs exactly that type.
			long dieTime = (long)e.Argument;

			while (true) 
			{
				long currentTime = Utilities.CurrentTimeMillis();

				foreach (DmWlanUser user in DmWlanUserManager.Instance.GetUsers()) 
				{
					// With a LastTime of 1000 and dieTime of 20000, the user is removed once the
					// current time passes 21000.
					if (user.LastTime + dieTime < currentTime) 
					{
						DmWlanUserManager.Instance.Remove(user);
					}
				}

				// Sweeps roughly every five seconds, sleeping in 500 ms steps.
				for (int i = 0; i < 10; i++) 
				{
					// Exits only when cancellation is pending and the listener is gone; a cancel
					// while a listener is open is ignored.
					if (worker.CancellationPending && listenClient == null) 
					{
						e.Cancel = true;
						return;
					}
					Thread.Sleep(500);
				}
			}
		}

        private void SendProbePacket(UDPPacketType type, string ip, string localIp) 
		{
            if (ip != null)
            {
                // An ip that fails the pattern is logged and nothing is sent; a null ip is dropped
                // without a log entry.
                Match match = Regex.Match(ip, IP_REGEX);
                if (match.Success)
                {
                    // Any exception while building or sending the probe is swallowed and nothing
                    // is logged.
                    try
                    {
                        DmWlanUser user = DmWlanUserManager.Instance.GetMe(localIp);

                        // The body is the UTF-8 text of the local user record for the interface at
                        // localIp.
                        DmUdpPacket packet = new DmUdpPacket((byte)type,
                             Encoding.UTF8.GetBytes(user.ToString()));

                        SendToPeer(ip, packet.GetBytes());
                    }
                    catch
                    {
                    }
                }
                else
                {
                    Logger.Instance.Error("invalid ip: " + ip);
                }
            }
		}

		private void HandleReceivePacket(byte[] receiveBytes, IPEndPoint point) 
		{
            // Picks the local interface address that faces the sender; a packet whose source is
            // that same address came from this machine and is ignored.
            String destLocalIp = LocalIpManager.Instance.ChooseLocalIpByRemote(point.Address.ToString());
            if (destLocalIp == point.Address.ToString())
            {
                return;
            }


			if (receiveBytes != null && receiveBytes.Length > 0) 
			{
				// The first four bytes are read in machine order and then reversed, which on a
				// little-endian host gives their big-endian value. A packet of one to three bytes
				// makes ToInt32 throw into the caller's catch.
				int magic = BitConverter.ToInt32(receiveBytes, 0);
                //高位在前，低位在后
                byte[] magicBytes = BitConverter.GetBytes(magic);
                Array.Reverse(magicBytes);
                magic = BitConverter.ToInt32(magicBytes, 0);
                // Packets starting with DmCtrlPacket.MAGIC bypass the probe handling and go to
                // ControlMessageReceived; one that fails to parse is dropped.
                if (magic == DmCtrlPacket.MAGIC)
                {
                    DmCtrlPacket pkt = DmCtrlPacket.Parse(receiveBytes);
                    if (pkt != null)
                    {
                        // The port reported is the fixed listen port, not the sender's source
                        // port.
                        OnControlMessageReceived(point.Address.ToString(), UDP_LISTEN_PORT, pkt);
                    }
                    return;
                }

				DmUdpPacket packet = new DmUdpPacket(receiveBytes, receiveBytes.Length);
				if (packet.Type == (byte)UDPPacketType.Probe) 
				{
                    // Mirrors the scan worker's idle test: in that state incoming probes are
                    // neither recorded nor answered.
                    if (DmUserHandleManager.Instance.HotspotMeType != HotspotType.CLIENT_TYPE && DmUserHandleManager.Instance.RemoteUserList.Count > 0)
                    {
                        return;
                    }

                    DmWlanUser tempUser = new DmWlanUser(JObject.Parse(Encoding.UTF8.GetString(packet.Body)));
                    tempUser.LastTime = Utilities.CurrentTimeMillis();

                    // The peer is added only if its record names an IP that differs from the local
                    // interface address and is not excluded by InRalteroAp; otherwise the probe
                    // gets no reply.
                    if (tempUser.Ip != null && tempUser.Ip != destLocalIp && !InRalteroAp(tempUser.Ip))
                    {
                        DmWlanUserManager.Instance.Add(tempUser);
                        OnSendProbePacketDone(WlanUserScanResult.ProbeComplete);

                        //回复探测包
                        SendProbePacket(UDPPacketType.Response, point.Address.ToString(), destLocalIp);
                        return;
                    }
 				} 
				else if (packet.Type == (byte)UDPPacketType.Response) 
				{
                    string data = Encoding.UTF8.GetString(packet.Body);
                    JObject json = JObject.Parse(data);

                    DmWlanUser tempUser = new DmWlanUser(json);
                    tempUser.LastTime = Utilities.CurrentTimeMillis();
                    // Handled like a probe except that no reply is sent, which ends the exchange
                    // after one round trip.
                    if (tempUser.Ip != null && tempUser.Ip != destLocalIp && !InRalteroAp(tempUser.Ip))
                    {
                        DmWlanUserManager.Instance.Add(tempUser);
                        OnSendProbePacketDone(WlanUserScanResult.ProbeComplete);
                        return;
                    }
				} 
				else if (packet.Type == (byte)UDPPacketType.Command) 
				{ // 连接请求          
                    // Command bodies start with a DmPacketHeader. CmdType 12 is the invite built
                    // by SendInvitePacket, and 1 or 2 are replies such as the one SendAck builds.
                    DmPacketHeader header = new DmPacketHeader(packet.Body);

                    if (header.CmdType == 12)
                    {
                        // The header size comes from serializing the header again, and the JSON
                        // user record is taken from the bytes after that many.
                        int length = header.ConvertToBytes().Length;
                        byte[] userBytes = new byte[packet.Body.Length - length];
                        Buffer.BlockCopy(packet.Body, length, userBytes, 0, packet.Body.Length - length);
                        string data = Encoding.UTF8.GetString(userBytes);
                        JObject json = JObject.Parse(data);

                        //主机->客户端
						DmWlanUser user = new DmWlanUser(json);
                        Logger.Instance.Debug(string.Format("Wlan invite package from: {0}@{1}", user.Nick, user.Ip));
                        // 回复连接请求
                        SendAck((byte)UDPPacketType.Command, user);

                        // The ack goes out before AcceptWlanInvite is raised, and the handlers run
                        // on the receive callback's thread.
                        OnAcceptWlanInvite(new AcceptWlanInviteEventArgs(user));
                    }
                    else if (header.CmdType == 2 || header.CmdType == 1)
                    {
                        int length = header.ConvertToBytes().Length;
                        byte[] userBytes = new byte[packet.Body.Length - length];
                        for (int i = 0; i < userBytes.Length; i++)
                        {
                            userBytes[i] = packet.Body[i + length];
                        }
                        string data = Encoding.UTF8.GetString(userBytes);
                        JObject json = JObject.Parse(data);
                        // A reply is only logged; its user field holds the user record as a JSON
                        // string, which is parsed a second time.
                        if (json[DmWlanInviteResponse.USER] != null)
                        { 
                            DmWlanUser user = new DmWlanUser(JObject.Parse((string)json[DmWlanInviteResponse.USER]));
                            Console.WriteLine("Wlan invite response {0} from: {1}@{2}", header.CmdType, user.Nick, user.Ip);
                        }
                    }
				}
			} 
		}

		/// <summary>
		/// Sends the invite package to peer.
		/// </summary>
		/// <param name="cmd">Command type.</param>
		/// <param name="user">The user.</param>
        public void SendInvitePacket(byte cmd, DmWlanUser user)
        {
            Logger.Instance.Info("send wlan invite to " + user.Nick + "@" + user.Ip);

            string localIp = LocalIpManager.Instance.ChooseLocalIpByRemote(user.Ip);
            DmWlanUser me = DmWlanUserManager.Instance.GetMe(localIp);

            DmPacketHeader header = new DmPacketHeader();
            byte[] cmdData = Encoding.UTF8.GetBytes(me.ToString());
            
            header.CmdType = 12;
            header.DataLen = cmdData.Length;
            // GetAddressBytes yields the octets in network order and ToInt32 reads them in machine
            // order. Reversing and reading again puts the first octet in the high byte on a
            // little-endian host.
            header.IpAddr = BitConverter.ToInt32(IPAddress.Parse(user.Ip).GetAddressBytes(), 0);
            byte[] ipAddrByte = BitConverter.GetBytes(header.IpAddr);
            Array.Reverse(ipAddrByte);
            header.IpAddr = BitConverter.ToInt32(ipAddrByte, 0);
            
            header.LastCmd = 0;
            // Each invite takes a new transaction id from the shared manager.
            header.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
            byte[] heaerData = header.ConvertToBytes();

            // The payload is the header bytes followed directly by the UTF-8 user record, which is
            // what the CmdType 12 branch of HandleReceivePacket splits apart.
            byte[] inviteCmdData = new byte[heaerData.Length + cmdData.Length];
            Buffer.BlockCopy(heaerData, 0, inviteCmdData, 0, heaerData.Length);
            Buffer.BlockCopy(cmdData, 0, inviteCmdData, heaerData.Length, cmdData.Length);

            DmUdpPacket packet = new DmUdpPacket((byte)UDPPacketType.Command, inviteCmdData);
            SendToPeer(user.Ip, packet.GetBytes());
        }

		/// <summary>
		/// Sends the ack to peer.
		/// </summary>
		/// <param name="cmd">Command type.</param>
		/// <param name="user">The user.</param>
		private void SendAck(byte cmd, DmWlanUser user) 
		{
            Console.WriteLine("Enter SendAck");

            string localIp = LocalIpManager.Instance.ChooseLocalIpByRemote(user.Ip);
            // The ack carries a DmWlanInviteResponse built from true, 2 and the local user record
            // for the interface facing the inviter.
            DmWlanInviteResponse response = new DmWlanInviteResponse(true, 2, DmWlanUserManager.Instance.GetMe(localIp).ToString());
            DmPacketHeader header = new DmPacketHeader();
            header.CmdType = 2;
            // DataLen is the UTF-8 byte count of the response, not its character count.
            header.DataLen = Encoding.UTF8.GetByteCount(response.ToString());
            header.IpAddr = BitConverter.ToInt32(IPAddress.Parse(user.Ip).GetAddressBytes(), 0);
            byte[] ipAddrByte = BitConverter.GetBytes(header.IpAddr);
            Array.Reverse(ipAddrByte);
            header.IpAddr = BitConverter.ToInt32(ipAddrByte, 0);
            
            // LastCmd 12 marks this as the answer to an invite.
            header.LastCmd = 12;
            header.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
            byte[] heaerData = header.ConvertToBytes();
            byte[] cmdData = Encoding.UTF8.GetBytes(response.ToString());

            byte[] ackCmdData = new byte[heaerData.Length + cmdData.Length];
            Buffer.BlockCopy(heaerData, 0, ackCmdData, 0, heaerData.Length);
            Buffer.BlockCopy(cmdData, 0, ackCmdData, heaerData.Length, cmdData.Length);

            DmUdpPacket ackPacket = new DmUdpPacket((byte)UDPPacketType.Command, ackCmdData);
            SendToPeer(user.Ip, ackPacket.GetBytes());

            Console.WriteLine("Exit SendAck");
		}

		/// <summary>
		/// Sends to peer.
		/// </summary>
		/// <param name="ip">The ip.</param>
		/// <param name="buf">The buf.</param>
		public void SendToPeer(String ip, byte[] buf) 
		{
			try 
			{
				// A malformed ip makes Parse throw; that is logged like any other send failure,
				// and nothing reaches the caller.
				IPEndPoint point = new IPEndPoint(IPAddress.Parse(ip), UDP_LISTEN_PORT);
				// Each send gets a fresh client that is disposed right after, so sends never use
				// the listening socket and leave from a port the system picks.
				using (UdpClient send_client = new UdpClient())
				{
					send_client.Send(buf, buf.Length, point);
				}
			} 
			catch (Exception ex) 
			{
				Logger.Instance.Error(ex.Message);
			}
		}

        #endregion

        #region AcceptWlanInvite event

        public delegate void AcceptWlanInviteEventHandler(object sender, AcceptWlanInviteEventArgs e);

        public event AcceptWlanInviteEventHandler AcceptWlanInvite;

        private void OnAcceptWlanInvite(AcceptWlanInviteEventArgs e)
        {
            if (AcceptWlanInvite != null)
            {
                AcceptWlanInvite(this, e);
            }
        }

        #endregion

        #region Control message delegate

        public delegate void ControlMessageReceivedEventHandler(object sender, string fromIp, int port, DmCtrlPacket pkt);

        public event ControlMessageReceivedEventHandler ControlMessageReceived;

        /// <summary>
        /// Handlers run on the receive callback's thread, so a handler that blocks delays all
        /// further packets.
        /// </summary>
        private void OnControlMessageReceived(string fromIp, int port, DmCtrlPacket pkt)
        {
            if (ControlMessageReceived != null)
            {
                ControlMessageReceived(this, fromIp, port, pkt);
            }
        }

        #endregion
	}
}
