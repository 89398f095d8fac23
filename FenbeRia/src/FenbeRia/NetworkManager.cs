/*
 * Runs one shared NetworkManager for the whole program. It scans nearby hotspots, starts and stops
 * the hosted network and ICS, and reads the application's SSID formats to get a peer's name,
 * platform, address hints and default password. As host, a background worker accepts TCP
 * connections and wraps each one in a DmTcpServerClientManager. As client, JoinGroup or
 * JoinWlanGroup opens a DmTcpClient to the host. Packets from either path arrive in
 * CommandReceived, which raises a typed event chosen by CmdType. Outgoing messages go to the host
 * through tcpClient and TcpServerIp, or to one connected client through SendCommandToTarget, so a
 * client must join before it sends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using NativeWifi;
using SolriTor;
using FenbeRia.Utils;
using FenbeRia.ApiClient;
using WlanAvailableNetwork = NativeWifi.Wlan.WlanAvailableNetwork;

namespace FenbeRia
{
    /// <summary>
    /// This class is used for upper layer to do network related operations,
    /// but this class doesn't do the actual implementation of any operations,
    /// such as setting up hotspot, doing hotspot scan, join or leave hotspot,
    /// It all invoke some component which is responsible of doing those jobs.
    ///
    /// Besides it charges the network states, such as soft hotspot state, etc.
    /// These states is defined as the Properties, so the UI/UX can listen for
    /// those states in order to manage what's showing for different states.
    /// </summary>
    public sealed class NetworkManager : INotifyPropertyChanged
    {
        /// <summary>
        /// Delegate for hotspot scan complete event
        /// </summary>
        public delegate void HotspotScanCompleteDelegate();
        /// <summary>
        /// Delegate for client disconnected event
        /// </summary>
        /// <param name="handle"></param>
        public delegate void DmClientDisconnectDelegate(DmUserHandle handle);

        #region SSID_1X

        /// <summary>
        /// Lead characters of a version 2 SSID. The match in isSsidPrefixMatched ignores case, and
        /// index i here picks SUPPORTED_OS_2X[i], so "W" or "w" means WINDOWS. An uppercase lead
        /// also marks the default password in generateSsidInfo2X.
        /// </summary>
        public static readonly string[] SUPPORTED_2X = { "W","A","M","L","B","C","N","X","Y","Z"};
        /// <summary>
        /// Runs parallel to SUPPORTED_2X, so both arrays need the same length (10) and order. Leads
        /// from index 5 on map to UNKNOWN.
        /// </summary>
        public static readonly int[] SUPPORTED_OS_2X = { WINDOWS, ANDROID, MACOS, LINUX, WINDOWS_PHONE, UNKNOWN , UNKNOWN , UNKNOWN , UNKNOWN , UNKNOWN };

        public const int EXTRA_SIZE_2X = 0;
        
        /// <summary>
        /// A 2.x SSID needs at least the 8 header characters plus EXTRA_SIZE_2X (0), which makes 8.
        /// isSsidPrefixMatched checks this only after the 1.x leads have been ruled out.
        /// </summary>
        public const int DM_SSID_MIN_LENGHT_2X = DM_SSID_HEADER_SIZE_2X + EXTRA_SIZE_2X;
        /// <summary>
        /// 32 is the largest SSID length in 802.11 octets. The 8 header characters of the 2.x
        /// layout leave 24 for the name.
        /// </summary>
        public const int DM_SSID_USERNAME_LENGTH_MAX_2X = 32 - 8;

        /// <summary>
        /// Character 7 holds the flags as one 6-bit alphabet digit. Its low three bits give the
        /// extra size and bit value 32 marks a clear-text name.
        /// </summary>
        public const int DM_SSID_FLAG_POSITION_2X = 7;
        /// <summary>
        /// Character 1 must equal CalcChecksum of everything from character 2 onward.
        /// </summary>
        public const int DM_SSID_CHECKSUM_POSITION_2X = 1;
        /// <summary>
        /// Characters 3 to 6 hold four 6-bit digits, 24 bits in all. The low 8 bits are the static
        /// IP subnet and the high 16 bits are the port.
        /// </summary>
        public const int DM_SSID_IPPORT_POSITION_2X = 3; // 24 bits integer

        /// <summary>
        /// Character 2 holds one 6-bit digit that generateSsidInfo2X turns into a two-digit hex
        /// short MAC.
        /// </summary>
        public const int DM_SSID_MAC_POSITION_2X = 2;

        /// <summary>
        /// The mask keeps the low three flag bits, so the extra size is 0 to 7 characters. These
        /// sit between the header and the name.
        /// </summary>
        public const int DM_SSID_EXTRA_MASK_2X = 7;
        public const int DM_SSID_HEADER_SIZE_2X = 8;

        /// <summary>
        /// The 64-character alphabet of the 2.x format: a digit's value is its index, for example
        /// 'A'=0, 'a'=26, '0'=52. decodes is the reverse table, indexed by character code. It has
        /// 128 entries because every alphabet character is ASCII, and characters not in the
        /// alphabet read as 0.
        /// </summary>
        static char[] encodes = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+-".ToCharArray();
        static byte[] decodes = new byte[128];

        /// <summary>
        /// Fills the reverse table once, before any static member is used, so decodes[encodes[i]]
        /// == i for all 64 digits.
        /// </summary>
        static NetworkManager()
        {
            for (int i = 0; i < encodes.Length; i++)
            {
                decodes[encodes[i]] = (byte)i;
            }
        }

        #endregion


        /// <summary>
        /// 1.x lead letters. For 'D' the 4 characters after the lead are a short MAC. For 'd' they
        /// are a 2-digit hex subnet followed by a 2-character MAC. After the 5-character head comes
        /// the name, which is encoded with DecodeFrom62.
        /// </summary>
        public const string DM_HOST_SSID_PREFIX_STANDARD_0 = "D";
        public const string DM_HOST_SSID_PREFIX_STANDARD_1 = "d";

        /// <summary>
        /// The 'I' and 'i' leads use the same head layout as 'D' and 'd', but the name after the
        /// head is plain text. It may start with the " - " separator, which generateSsidInfo1X
        /// strips.
        /// </summary>
        public const string DM_HOST_SSID_PREFIX_FOR_IPHONE_0  ="I";
        public const string DM_HOST_SSID_PREFIX_FOR_IPHONE_1 ="i";
        public const string DM_HOST_SSID_SPLITER_FOR_IPHONE = " - ";

        /// <summary>
        /// Platform labels at the start of a decoded 1.x name. The uppercase letter means the
        /// default password and the lowercase letter means a user-set password. A name with no
        /// label is taken as Android.
        /// </summary>
        public const string DM_HOST_SSID_LABEL_DEFAULT_PASSWORD_WINDOWS = "-W-";
	    public const string DM_HOST_SSID_LABEL_USER_PASSWORD_WINDOWS = "-w-";

	    public const string DM_HOST_SSID_LABEL_DEFAULT_PASSWORD_MAC = "-M-";
        public const string DM_HOST_SSID_LABEL_USER_PASSWORD_MAC = "-m-";

	    public const string DM_HOST_SSID_LABEL_DEFAULT_PASSWORD_LINUX = "-L-";
	    public const string DM_HOST_SSID_LABEL_USER_PASSWORD_LINUX = "-l-";

        /// <summary>
        /// Length of every platform label above, cut from the display name of any non-Android 1.x
        /// SSID.
        /// </summary>
        public const int DM_SSID_LABLE_LENGTH_MAX = 3;

        /// <summary>
        /// The 5-character 1.x head leaves 27 of the 32 SSID characters for the name.
        /// DM_SSID_MIN_LENGHT_1X is the first length check in isSsidPrefixMatched.
        /// </summary>
        public const int DM_SSID_USERNAME_LENGTH_MAX = 32 - 5;
        public const int DM_SSID_HEAD_LENGHT_1X = 5;
        public const int DM_SSID_MIN_LENGHT_1X = DM_SSID_HEAD_LENGHT_1X;

        #region SSID_2X
        public const string DM_HOST_SSID_PREFIX_STANDARD_2X = "a";
        public const int DM_USERNAME_LENGTH_MAX_2X = 18;
        #endregion
        
#region Platform Ids
        /// <summary>
        /// Platform ids stored in SsidInfo.osType. UNKNOWN is -1 so that it never clashes with a
        /// real platform index.
        /// </summary>
        public const int ANDROID = 0;
        public const int WINDOWS = 1;
        public const int MACOS = 2;
        public const int LINUX = 3;
        public const int WINDOWS_PHONE = 4;
        public const int UNKNOWN = -1;
#endregion

        /// <summary>
        /// Compared against TcpServerIp when the listener worker starts.
        /// </summary>
        public const string LOOPBACK = "127.0.0.1";
        /// <summary>
        /// 169.254.x.x is the IPv4 link-local range that an adapter gives itself when DHCP gets no
        /// answer.
        /// </summary>
        public const string DHCPFAILUREPREFIX = "169.254.";
        /// <summary>
        /// Port the host listener binds to, and the port a joining client uses when it is given a
        /// port of 0 or less.
        /// </summary>
        public const int TCP_PORT = 31637;
        #region Fields

        /// <summary>
        /// Raised through NotifyPropertyChanged for FileTransferProgress, IcsState, IcsSwitch and
        /// HotSpots. It can fire on the ICS worker threads and in the scan callback, so UI
        /// subscribers should not assume they are on their own thread.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Field for hotspot scan complete event
        /// </summary>
        private HotspotScanCompleteDelegate OnHotspotScanComplete { get; set; }

        /// <summary>
        /// Singleton implementation
        /// </summary>
        private static readonly NetworkManager instance = new NetworkManager();

        /// <summary>
        /// Background worker to scan hotspot
        /// </summary>
		private readonly BackgroundWorker hotspotsScanWorker;

        /// <summary>
        /// Background worker for TCP listener
        /// </summary>
        private readonly BackgroundWorker tcpListenerWorker;

        /// <summary>
        /// TCP listener
        /// </summary>
        private Socket tcpListenerSocket;

        /// <summary>
        /// TCP client
        /// </summary>
        private DmTcpClient tcpClient;

        /// <summary>
        /// Latest scan result keyed by SSID text, guarded by lockee. Each scan replaces the whole
        /// content. If two networks share an SSID, the one later in the scan array wins.
        /// </summary>
        private Dictionary<string, WlanAvailableNetwork> hotSpots = new Dictionary<string,WlanAvailableNetwork> ();

        /// <summary>
        /// Plain backing store: unlike the other properties, ConnectionStatus raises no change
        /// notification.
        /// </summary>
        private string connectionStatus;
		
		private int fileTransferProgress;

		/// <summary>
		/// ICS state code. In this class, 0 and 2 count as ICS on. The IcsSwitch setter writes 2
		/// while opening and 3 while closing, before the real result arrives.
		/// </summary>
		private int icsState = 1;


        private bool icsSwitch;

        /// <summary>
        /// When false, OpenICSInThread makes a single attempt instead of retrying.
        /// </summary>
        public bool IcsRetryFlag = true;

        #region Event Handlers

		/// <summary>
		/// Handler for LogoutMsgReceived event
		/// </summary>
		public event LogoutMsgReceivedEventHandler LogoutMsgReceived;

		/// <summary>
		/// Handler for LoginResponseReceived event
		/// </summary>
		public event LoginResponseEventHandler LoginResponseReceived;

		/// <summary>
		/// Handler for HostHeatBeatingReceived event
		/// </summary>
		public event HostHeartBeatReceivedEventHandler HostHeartBeatReceived;

		/// <summary>
		/// Handler for ClientHeartBeatReceived event
		/// </summary>
		public event ClientHeartBeatReceivedEventHandler CilentHeartBeatReceived;

		/// <summary>
		/// Handler for UserProtocolMsgReceived
		/// </summary>
		public event UserProtocolMsgReceivedEventHandler UserProtocolMsgReceived;

		/// <summary>
		/// Handler for LoginConfirmationReceived event
		/// </summary>
		public event LoginConfirmationReceivedEventHandler LoginConfirmationReceived;

		/// <summary>
		/// Handler for LoginRequestReceived event
		/// </summary>
		public event LoginRequestReceivedEventHandler LoginRequestReceived;

		/// <summary>
		/// Handler for EvitMemberRecived
		/// </summary>
		public event EvictMemberReceivedEventHandler EvictMemberReceived;


		public event FspMessageReceivedEventHandler FspMessageReceived;

        public event FwdMessageReceivedEventHandler FwdMessageReceived;

		public event ChatMessageReceivedEventHandler ChatMessageReceived;

		public event TcpControlMessageReceivedEventHandler ControlMessageReceived;

        /// <summary>
        /// Invoked by ClientDisconnected only when the lost IP belongs to a known DmUserHandle, and
        /// before the connection is dropped from clients.
        /// </summary>
        public DmClientDisconnectDelegate OnClientDisconnected { get; set; }

        #endregion

        #endregion


        #region Properties

		/// <summary>
		/// Setting this notifies nobody, so bindings do not see changes.
		/// </summary>
		public string ConnectionStatus
		{
			get
			{
				return this.connectionStatus;
			}

			set
			{
				this.connectionStatus = value;
			}
		}

		
		/// <summary>
		/// Gets or sets percentage of file transfer progress 
		/// </summary>
		public int FileTransferProgress
		{
			get
			{
				return this.fileTransferProgress;
			}
			
			set
			{
				this.fileTransferProgress = value;
				this.NotifyPropertyChanged("FileTransferProgress");
			}
		}
		
		
		/// <summary>
		/// Gets or sets whether to enable ICS or not
		/// </summary>
		public bool IcsSwitch
		{
			get 
			{
				return this.icsSwitch;
			}
			
			// Writes the requested value and the transitional IcsState (2 or 3) right away, then
			// does the slow work on a new thread. That thread later overwrites icsSwitch and
			// IcsState with the actual result and raises IcsSwitch. A read just after setting
			// therefore returns the request, not the outcome.
			set 
			{
                this.icsSwitch = value;
                Thread child;
                if (this.icsSwitch)
                {
                    this.IcsState = 2;
                    child = new Thread(OpenICSInThread);
                    child.Start();
                }
                else
                {
                    this.IcsState = 3;
                    child = new Thread(CloseICSInThread);
                    child.Start();
                }	
			}
		}

        /// <summary>
        /// Raises IcsState on every set, even when the value does not change.
        /// </summary>
        public int IcsState
        {
            get { return this.icsState; }
            set
            {
                this.icsState = value;
                this.NotifyPropertyChanged("IcsState");
            }
        }

        /// <summary>
        /// Null until JoinGroup or JoinWlanGroup creates a client. Client-side sends and StopClient
        /// depend on it.
        /// </summary>
        public DmTcpClient TcpClient
        {
            get { return this.tcpClient; }
            set { this.tcpClient = value; }
        }

        /// <summary>
        /// One manager per accepted connection, looked up by remote IP. RemoveClientManager and
        /// DisconnectClients take lock(this) while changing it.
        /// </summary>
        private List<DmTcpServerClientManager> clients = new List<DmTcpServerClientManager>();

        /// <summary>
        /// The host's address when this machine is a client. It is set by the join methods and
        /// becomes IPAddress.Any when the listener starts. Outgoing client packets use it as
        /// destination and as header address.
        /// </summary>
        public System.Net.IPAddress TcpServerIp
        {
            get;
            set;
        }

        /// <summary>
        /// Guards hotSpots only. The clients list uses lock(this) instead.
        /// </summary>
        private object lockee = new object();
        #endregion

        /// <summary>
        /// Gets a instance of singleton NetworkManager
        /// </summary>
        public static NetworkManager Instance
        {
            get
            {
                return NetworkManager.instance;
            }
        }

        /// <summary>
        /// Ctor for NetworkManager
        /// </summary>
        private NetworkManager( )
		{
			// Init hotspot scan worker
			this.hotspotsScanWorker = new BackgroundWorker();
			// CancelAsync throws InvalidOperationException unless the worker supports
			// cancellation, and StopHotspotsScan relies on it.
			this.hotspotsScanWorker.WorkerSupportsCancellation = true;
            this.hotspotsScanWorker.DoWork += this.HotpotScanWorkerDoWork;
            this.hotspotsScanWorker.RunWorkerCompleted += this.HotspotScanWorkerComplete;

            // Init TCP worker
            this.tcpListenerWorker = new BackgroundWorker();
            // Set for consistency, but the listener is stopped by closing its socket. The close
            // makes the blocked Accept throw and end the loop.
            this.tcpListenerWorker.WorkerSupportsCancellation = true;
            this.tcpListenerWorker.DoWork += this.TcpListenerWorkerDoWork;
		}

        /// <summary>
        /// RunWorkerAsync throws while the worker is busy, so a second call during listening does
        /// nothing.
        /// </summary>
        public void StartTcpListening()
        {
            if (!this.tcpListenerWorker.IsBusy)
            {
                this.tcpListenerWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Closing the socket ends TcpListenerWorkerDoWork through the exception Accept then
        /// throws. The next StartTcpListening creates a new socket.
        /// </summary>
        public void StopTcpListening()
        {
            if (this.tcpListenerSocket != null)
            {
                this.tcpListenerSocket.Close();
            }
        }

        /// <summary>
        /// Starts hotspot scan
        /// </summary>
        public void StartHotspotsScan( HotspotScanCompleteDelegate cb )
        {
            // While a scan is running, the call is ignored, including the callback it passes. The
            // first caller's callback stays in place.
            if( this.hotspotsScanWorker == null || !this.hotspotsScanWorker.IsBusy )
            {
                this.OnHotspotScanComplete = cb;
				this.hotspotsScanWorker.RunWorkerAsync();
			}	 
		}

        /// <summary>
        /// Stops hotspot scan
        /// </summary>
        public void StopHotspotsScan()
        {
            if (this.hotspotsScanWorker.IsBusy)
            {
                // The callback is cleared before cancelling. A scan result that arrives after the
                // stop still refreshes hotSpots and raises HotSpots, but does not call back.
                this.OnHotspotScanComplete = null;
				this.hotspotsScanWorker.CancelAsync();
            }
        }

        /// <summary>
        /// Does the hotspot scan in background thread
        /// </summary>
        private void HotpotScanWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // Loops until cancelled. Each pass starts a scan, then waits 30 seconds in 1-second
            // steps, checking for cancellation each time, so a stop takes effect within about a
            // second.
            Logger.Instance.Info("HotspotScanWorker enter");
            Action<WlanAvailableNetwork[]> onNetworksScannedCb = null;
            while (true)
            {
                if (this.hotspotsScanWorker.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }
                // Built once and reused for every scan. It reads OnHotspotScanComplete when it
                // runs, so it sees the current callback rather than the one present when the scan
                // started.
                if (onNetworksScannedCb == null)
                {
                    onNetworksScannedCb = delegate(WlanAvailableNetwork[] array)
                    {
                        // The new map is built outside the lock, so the lock is held only for the
                        // copy into hotSpots.
                        Dictionary<string, WlanAvailableNetwork> tmp = new Dictionary<string, WlanAvailableNetwork>();
                        foreach(WlanAvailableNetwork hotspot in array) {

                            String ssid = VirtualWifi.GetStringForSSID(hotspot.dot11Ssid);

                            tmp[ssid] = hotspot;
                        }
                        

						// Clear and refill happen under one lock, so GetHotspotsScanned never sees
						// a half-filled map.
						lock(lockee) {
							hotSpots.Clear();
							foreach(string key in tmp.Keys) {
								hotSpots[key] = tmp[key];
							}
						}

                        // Raised after the lock is released, so handlers that call
                        // GetHotspotsScanned do not block on lockee.
                        this.NotifyPropertyChanged("HotSpots");

                        if (this.OnHotspotScanComplete != null)
                        {
                            this.OnHotspotScanComplete();
                        }
                    };

                }
                // Scan results reach hotSpots only through the callback, not through a return
                // value.
                VirtualWifi.BeginScanHotspots(onNetworksScannedCb);
                for (int i = 0; i < 30; i++)
                {
                    if (this.hotspotsScanWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        // This break only leaves the wait loop. The check at the top of the outer
                        // loop then sees the same pending cancellation and exits.
                        break;
                    }
                    Thread.Sleep(1000); 
                }
            }
            Logger.Instance.Info("HotspotScanWorker exit");
        }

        /// <summary>
        /// Called when background worker complete.
        /// </summary>
        private void HotspotScanWorkerComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            // BackgroundWorker puts an exception thrown in DoWork into e.Error; it is logged here
            // and not rethrown.
            if (e.Error != null)
            {
                Logger.Instance.Error(e.Error.Message);
                return ;
            }
            else if(e.Cancelled)
            {
                Logger.Instance.Debug("hotspot scan canceled");
            }
        }

		/// <summary>
		/// Gets the SSIDs of all scanned hotspots
		/// </summary>
		public string[] GetHotspotsScanned()
		{
			// The keys are copied to an array under the lock, so the caller gets a snapshot that
			// later scans do not change.
			string[] hotspotsNames = new string[0]; 
			lock(lockee) {
				hotspotsNames = this.hotSpots.Keys.ToArray();
			}
			return hotspotsNames;
		}

        /// <summary>
        /// An unknown SSID gives a new, default WlanAvailableNetwork instead of null, so callers
        /// must check its fields to know whether it was found.
        /// </summary>
        public WlanAvailableNetwork GetHotspotStruct(string ssid)
        {
            lock (lockee)
            {
                if (this.hotSpots.ContainsKey(ssid))
                {
                    return this.hotSpots[ssid];
                }
            }
            return new WlanAvailableNetwork();
        }
		
		/// <summary>
		/// Notifies the PropertyChanged event
		/// </summary>
        /// <param name="property">property name</param>
        private void NotifyPropertyChanged(String property)
        {
            // Skips raising the event when nobody has subscribed.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        /// <summary>
        /// Makes up to two attempts, 3 seconds apart. For example, results 1 then 1 leave icsStat
        /// at 1, so icsSwitch ends false. A first result of 0 stops at once. It also sleeps after
        /// the last failed attempt before leaving the loop.
        /// </summary>
        private void OpenICSInThread()
        {
            int retryForTimes = 2;
            int icsStat = 1;
            icsSwitch = true;
			
            while (retryForTimes > 0)
            {
                icsStat = VirtualWifi.OpenICS();
                Logger.Instance.Info("ICS_STATE:" + icsStat);
                if (icsStat == 0 || !IcsRetryFlag)
                {
                    break;
                }
                else
                {
                    retryForTimes--;
                    Thread.Sleep(3000);
                    Logger.Instance.Debug(String.Format("ics open failed. retry.. {0}", retryForTimes));
                }
            }
            // Uses the same rule as NotifyIcsState: results 0 and 2 mean ICS is on.
            if (icsStat == 0 || icsStat == 2)
            {
                icsSwitch = true;
            }
            else
            {
                icsSwitch = false;
            }
            // IcsState is set before the IcsSwitch notice, so IcsSwitch listeners can read the
            // final state code.
            this.IcsState = icsStat;
            this.NotifyPropertyChanged("IcsSwitch");
		}
		
		/// <summary>
		/// Closes ICS in thread routine
		/// </summary>
		private void CloseICSInThread()
		{
            // A single attempt. icsSwitch ends false whatever the result code is.
            int icsStat = VirtualWifi.CloseICS();
            this.IcsState = icsStat;
			this.icsSwitch = false;
			this.NotifyPropertyChanged("IcsSwitch");
        }

        /// <summary>
        /// Generates the SSID of the local hotspot from the local device name.
        /// If no hotspot password is set yet, the default password derived
        /// from the SSID is stored.
        /// </summary>
        public string GenerateHotspotSSID()
        {
            // Builds the SSID twice. The first pass (default-password flag on) only yields the
            // short MAC from which the default password is derived. If no password is stored, that
            // default is saved. The SSID is then rebuilt with the flag telling whether the stored
            // password still equals the default. A password changed in settings thus changes the
            // advertised SSID.
            string hostName = IniFile.Instance.GetLocalDeviceName();
            bool isAscii = true;
            if (!Utilities.IsAsciiString(hostName))
            {
                isAscii = false;
            }
            string ssid = SSIDTranslator.GenerateSsid(hostName, isAscii, true);
            string defaultPwd = GeneratePasswordFromSsid(ssid);

            String hotspotPwd = IniFile.Instance.GetHotspotPwd();
            if (hotspotPwd == null || hotspotPwd == "")
            {
                hotspotPwd = defaultPwd;
                IniFile.Instance.SetHotspotPwd(hotspotPwd);
            }
            bool useDefaultPwd = true;
            if (hotspotPwd != defaultPwd)
            {
                useDefaultPwd = false;
            }
            ssid = SSIDTranslator.GenerateSsid(hostName, isAscii, useDefaultPwd);
            return ssid;
        }

        /// <summary>
        /// Returns null for SSIDs this application did not make. Version 1 and version 2 layouts
        /// are read by separate parsers from the partial SsidInfo that the prefix check fills.
        /// </summary>
        public static SsidInfo GenerateSsidInfo(string ssid)
        {
            SsidInfo ssidInfo = isSsidPrefixMatched(ssid);
            if (ssidInfo == null)
            {
                return null;
            }
            else if (ssidInfo.version == 1)
            {
                return generateSsidInfo1X(ssid, ssidInfo);
            }
            return generateSsidInfo2X(ssid, ssidInfo);
        }

        #region Encoding/decoding

        /// <summary>
        /// Decodes names written in a base64-style alphabet ending in "+/". An 'i' escapes the next
        /// character: "ia" is 'i', "ib" is '+', "ic" is '/'. Each character adds 6 bits and each
        /// full 8 bits becomes a byte, for example "QQ" gives 16 and 16, 12 bits, so one byte 65
        /// ('A'). Fewer than 8 leftover bits are dropped. Characters outside the alphabet count as
        /// 0.
        /// </summary>
        public static string DecodeFrom62(string encodedData)
        {
            MemoryStream baos = new MemoryStream();
            byte[] encodes = System.Text.Encoding.UTF8.GetBytes("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/");
            byte[] decodes = new byte[256];

            for (int i = 0; i < encodes.Length; i++)
                decodes[encodes[i]] = (byte)i;

            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(encodedData);
            int shift = 0;
            int buffer = 0;
            byte byteOriginal;
            for (int pos = 0; pos < encodedData.Length; pos++)
            {
                byteOriginal = bytes[pos];
                // An 'i' followed by any other character steps back and is decoded as an ordinary
                // alphabet digit.
                if (byteOriginal == 'i')
                {
                    pos++;
                    byteOriginal = bytes[pos];
                    if (byteOriginal == Convert.ToByte('a'))
                    {
                        byteOriginal = Convert.ToByte('i');
                    }
                    else if (byteOriginal == Convert.ToByte('b'))
                    {
                        byteOriginal = Convert.ToByte('+');
                    }
                    else if (byteOriginal == Convert.ToByte('c'))
                    {
                        byteOriginal = Convert.ToByte('/');
                    }
                    else
                    {
                        pos--;
                        byteOriginal = bytes[pos];
                    }

                }


                // Appends the next 6 bits below those already held.
                buffer = (buffer << 6) | decodes[byteOriginal];
                shift += 6;
                // Emits the top 8 held bits as a byte and masks them off, keeping the remainder
                // (under 8 bits) for the next character.
                while (shift > 7)
                {
                    baos.WriteByte((byte)(buffer >> (shift -= 8)));
                    buffer &= (1 << shift) - 1;
                }
            }
            byte[] data = baos.ToArray();
            baos.Dispose();
            // The bytes are read as UTF-8, so non-ASCII host names come back intact.
            return System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
        }

        #endregion

        #region Decoding algorithm

        /// <summary>
        /// Reads the 1.x layout: lead, four characters of MAC or subnet+MAC, then the name.
        /// Surrounding quotes are removed from both ends first. The name may carry a 3-character
        /// platform label, which sets osType and autoPwd and is then cut off.
        /// </summary>
        private static SsidInfo generateSsidInfo1X(string ssid, SsidInfo ssidInfo)
        {
            string encodedHostName = "";
            if (ssid.StartsWith("\""))
            {
                ssid = ssid.Substring(1, ssid.Length - 2);
            }
            string decodedHostName = ssid;
            if (DM_HOST_SSID_PREFIX_STANDARD_0.Equals(ssidInfo.leadText) || DM_HOST_SSID_PREFIX_STANDARD_1.Equals(ssidInfo.leadText))
            {
                // 'D' and 'd' names are encoded from character 5 on. The display name set here is
                // overwritten below by the label handling.
                encodedHostName = ssid.Substring(5);
                decodedHostName = DecodeFrom62(encodedHostName);
                ssidInfo.displayName = decodedHostName;
            }
            else if (DM_HOST_SSID_PREFIX_FOR_IPHONE_0.Equals(ssidInfo.leadText) || DM_HOST_SSID_PREFIX_FOR_IPHONE_1.Equals(ssidInfo.leadText))
            {
                decodedHostName = ssid.Substring(5);
                if (decodedHostName.StartsWith(DM_HOST_SSID_SPLITER_FOR_IPHONE) && decodedHostName.Length > DM_HOST_SSID_SPLITER_FOR_IPHONE.Length)
                {
                    decodedHostName = decodedHostName.Substring(DM_HOST_SSID_SPLITER_FOR_IPHONE.Length);
                }
            }
            // Uppercase lead: characters 1 to 4 are the short MAC and -1 marks no static subnet.
            // Lowercase lead: for example "d0A1F..." gives subnet hex "0A" = 10 and MAC "1F".
            if (DM_HOST_SSID_PREFIX_FOR_IPHONE_0.Equals(ssidInfo.leadText) || DM_HOST_SSID_PREFIX_STANDARD_0.Equals(ssidInfo.leadText))
            {
                ssidInfo.shortMac = ssid.Substring(1, 4);
                ssidInfo.staticIpSubnet = -1;
            }
            else
            {
                ssidInfo.shortMac = ssid.Substring(3, 2);
                int staticIpSubnet = 0;
                // A failed parse leaves staticIpSubnet at 0.
                int.TryParse(ssid.Substring(1, 2), System.Globalization.NumberStyles.HexNumber, null, out staticIpSubnet);
                ssidInfo.staticIpSubnet = staticIpSubnet;
            }


            // The labels are checked in a fixed order. Exactly one branch runs, and the last
            // branch is the Android default for names without a label.
            if (decodedHostName.StartsWith(DM_HOST_SSID_LABEL_DEFAULT_PASSWORD_WINDOWS))
            {
                ssidInfo.autoPwd = true;
                ssidInfo.osType = WINDOWS;
            }
            else if (decodedHostName.StartsWith(DM_HOST_SSID_LABEL_USER_PASSWORD_WINDOWS))
            {
                ssidInfo.autoPwd = false;
                ssidInfo.osType = WINDOWS;
            }
            else if (decodedHostName.StartsWith(DM_HOST_SSID_LABEL_DEFAULT_PASSWORD_MAC))
            {
                ssidInfo.autoPwd = true;
                ssidInfo.osType = MACOS;
            }
            else if (decodedHostName.StartsWith(DM_HOST_SSID_LABEL_USER_PASSWORD_MAC))
            {
                ssidInfo.autoPwd = false;
                ssidInfo.osType = MACOS;
            }
            else if (decodedHostName.StartsWith(DM_HOST_SSID_LABEL_DEFAULT_PASSWORD_LINUX))
            {
                ssidInfo.autoPwd = true;
                ssidInfo.osType = LINUX;
            }
            else if (decodedHostName.StartsWith(DM_HOST_SSID_LABEL_USER_PASSWORD_LINUX))
            {
                ssidInfo.autoPwd = false;
                ssidInfo.osType = LINUX;
            }
            else
            {
                ssidInfo.displayName = decodedHostName;
                ssidInfo.osType = ANDROID;
            }

            // Removes the 3-character label, for example "-W-Office" becomes "Office".
            if (ssidInfo.osType != ANDROID)
            {
                ssidInfo.displayName = decodedHostName.Substring(DM_SSID_LABLE_LENGTH_MAX);
            }
            return ssidInfo;
        }

        /**
        * Reads the display name, static IP subnet, port and short MAC from a version 2.x ssid.
        */
        private static SsidInfo generateSsidInfo2X(string ssid, SsidInfo ssidInfo)
        {
            // An uppercase lead means the default password. For a lowercase lead autoPwd is left
            // as SsidInfo holds it.
            char initial = ssidInfo.leadText[0];

            if (initial >= 'A' && initial <= 'Z')
            {
                ssidInfo.autoPwd = true;
            }

            if (ssid.StartsWith("\""))
            {
                ssid = ssid.Substring(1, ssid.Length - 1);
            }

            // The clear flag (bit value 32 of the flags digit) means the name after the header is
            // plain text. Otherwise it is DecodeFrom62 data. Either way it starts after the 8
            // header characters plus extraSize.
            if (!ssidInfo.clear)
            {
                String encodedData = ssid.Substring(ssidInfo.extraSize + DM_SSID_HEADER_SIZE_2X);
                ssidInfo.displayName = DecodeFrom62(encodedData);
            }
            else
            {
                String encodedData = ssid.Substring(ssidInfo.extraSize + DM_SSID_HEADER_SIZE_2X);
                if (encodedData.StartsWith(DM_HOST_SSID_SPLITER_FOR_IPHONE) && encodedData.Length > DM_HOST_SSID_SPLITER_FOR_IPHONE.Length)
                {
                    encodedData = encodedData.Substring(DM_HOST_SSID_SPLITER_FOR_IPHONE.Length);
                }
                ssidInfo.displayName = encodedData;
            }


            // Builds a 24-bit value from characters 3 to 6, character 6 being the most significant
            // 6 bits. For example "KU5e" gives digits 10, 20, 57 and 30. 30<<18 | 57<<12 | 20<<6 |
            // 10 = 8099082, so the subnet is 8099082 & 0xFF = 10 and the port is 8099082 >> 8 =
            // 31637.
            int shiftDigit = decodes[ssid[6]];
            shiftDigit = shiftDigit << 6;
            shiftDigit = shiftDigit | (decodes[ssid[5]]);
            shiftDigit = shiftDigit << 6;
            shiftDigit = shiftDigit | (decodes[ssid[4]]);
            shiftDigit = shiftDigit << 6;
            shiftDigit = shiftDigit | (decodes[ssid[3]]);
            ssidInfo.staticIpSubnet = shiftDigit & 0XFF;
            ssidInfo.port = shiftDigit >> 8;

            // The MAC digit is a 6-bit value, so the short MAC is one of "00" to "3F".
            ssidInfo.shortMac = decodes[ssid[DM_SSID_MAC_POSITION_2X]].ToString("X2");
            if (ssidInfo.shortMac.Length % 2 != 0)
            {
                ssidInfo.shortMac = "0" + ssidInfo.shortMac;
            }
            return ssidInfo;
        }

        /// <summary>
        /// Tells whether the ssid was generated by this application.
        ///
        /// A "D" or "I" lead followed by 3 hex characters is version 1;
        /// a supported 2.x lead followed by a matching checksum character is version 2.
        /// Returns null if the ssid doesn't match.
        /// </summary>
        private static SsidInfo isSsidPrefixMatched(String ssid)
        {
            // Works out the version and the lead letter only. Quotes around the SSID are removed
            // before any length or position is checked. 'D' and 'I' (either case) take the 1.x
            // path before any 2.x lead is tried.
            if (ssid == null)
            {
                return null;
            }
            if (ssid.Length == 0)
            {
                return null;
            }
            if (ssid.StartsWith("\""))
            {
                ssid = ssid.Substring(1, ssid.Length - 2);
            }
            if (ssid.Length < DM_SSID_MIN_LENGHT_1X)
            {
                return null;
            }
            String leadCode = ssid.Substring(0, 1);

            if (leadCode.Equals(DM_HOST_SSID_PREFIX_STANDARD_0, StringComparison.CurrentCultureIgnoreCase))
            {
                try
                {
                    // Characters 1 to 3 must parse as hex for a 1.x match.
                    String CheckSumString = ssid.Substring(1, 3);
                    int checkSum = 0;
                    if (int.TryParse(CheckSumString, System.Globalization.NumberStyles.HexNumber, null, out checkSum))
                    {
                        SsidInfo ssidInfo1X = new SsidInfo();
                        ssidInfo1X.version = 1;
                        ssidInfo1X.leadText = leadCode;
                        // A 1.x SSID of 5 or 6 characters throws at ssid[6]. The empty catch turns
                        // that into null, so in practice a 1.x match needs at least 7 characters.
                        // The osType set here is replaced later by generateSsidInfo1X.
                        if (ssid[6] == 'w' || ssid[6] == 'W')
                        {
                            ssidInfo1X.osType = WINDOWS;
                        }
                        return ssidInfo1X;
                    }
                }
                catch
                {
                }
                return null;
            }
            else if (leadCode.Equals(DM_HOST_SSID_PREFIX_FOR_IPHONE_0, StringComparison.CurrentCultureIgnoreCase))
            {
                try
                {
                    String CheckSumString = ssid.Substring(1, 3);
                    int checkSum = 0;
                    if (int.TryParse(CheckSumString, System.Globalization.NumberStyles.HexNumber, null, out checkSum))
                    {
                        SsidInfo ssidInfo1X = new SsidInfo();
                        ssidInfo1X.version = 1;
                        ssidInfo1X.leadText = leadCode;
                        if (ssid[6] == 'w' || ssid[6] == 'W')
                        {
                            ssidInfo1X.osType = WINDOWS;
                        }
                        return ssidInfo1X;
                    }
                }
                catch
                {
                }
                return null;
            }
            if (ssid.Length < DM_SSID_MIN_LENGHT_2X)
            {
                // This is not ssid.
                return null;
            }

            // On the first lead that matches, the checksum decides the result: a wrong checksum
            // returns null at once.
            for (int i = 0; i < SUPPORTED_2X.Length; i++)
            {
                if (SUPPORTED_2X[i].Equals(leadCode, StringComparison.CurrentCultureIgnoreCase))
                {
                    // The checksum covers character 2 to the end, leaving out the lead and the
                    // checksum character itself.
                    char chksum = CalcChecksum(ssid.Substring(2));
                    if (chksum == ssid[DM_SSID_CHECKSUM_POSITION_2X])
                    {
                        int flags = decodes[ssid[DM_SSID_FLAG_POSITION_2X]];
                        SsidInfo ssidInfo2X = new SsidInfo();
                        ssidInfo2X.version = 2;
                        ssidInfo2X.osType = SUPPORTED_OS_2X[i];
                        ssidInfo2X.leadText = leadCode;
                        ssidInfo2X.extraSize = flags & DM_SSID_EXTRA_MASK_2X;
                        ssidInfo2X.clear = (flags & 32) == 32;

                        // Rejects SSIDs too short to hold the extra characters the flags announce,
                        // so the Substring calls in generateSsidInfo2X stay in range.
                        if ((ssidInfo2X.extraSize + DM_SSID_HEADER_SIZE_2X) > ssid.Length)
                        {
                            return null;
                        }
                        return ssidInfo2X;
                    }
                    else
                    {
                        return null;
                    }

                }
            }
            return null;
        }

        /// <summary>
        /// Adds up the UTF-8 bytes in a byte, which wraps modulo 256, and maps the low 6 bits to an
        /// alphabet character. For example "AB" gives 65 + 66 = 131, 131 &amp; 63 = 3, so 'D'.
        /// </summary>
        private static char CalcChecksum(String s)
        {
            byte[] sBytes = System.Text.Encoding.UTF8.GetBytes(s);
            byte res = 0;
            foreach (byte b in sBytes)
            {
                res += b;
            }
            return toBase64Char(res & 0x3f);
        }


        /// <summary>
        /// Masking keeps the index within 0 to 63, the alphabet's size.
        /// </summary>
        private static char toBase64Char(int v)
        {
            return encodes[v & 0x3f];
        }

        /// <summary>
        /// The SSID must be one GenerateSsidInfo recognises, because its result is used without a
        /// null check.
        /// </summary>
        public string GeneratePasswordFromSsid(string matchedSsid)
        {
            SsidInfo si = GenerateSsidInfo(matchedSsid);
            return GeneratePasswordFromMac(si.shortMac);
        }

        /// <summary>
        /// Turns up to 4 hex digits into an 8-digit password: four digits chosen through pwdDict,
        /// then z5 repeated four times. Null, empty or over-long input gets the fixed fallback. A
        /// shorter MAC is padded on the left with "FF" and, if only one digit, "0". Characters that
        /// are not hex make int.Parse throw FormatException.
        /// </summary>
        public static string GeneratePasswordFromMac(string shortMac)
        {
            string[] pwdDict = { "2", "1", "2", "3", "4", "5", "6", "7", "8", "9" };
            string hotspotPassword = "12348888";

            if (shortMac == null ||
                shortMac.Length <= 0 ||
                shortMac.Length > 4)
            {
                return hotspotPassword;
            }

            string f1;
            string f2;
            string f3;
            string f4;
            if (shortMac.Length == 4)
            {
                f1 = shortMac.Substring(0, 1);
                f2 = shortMac.Substring(1, 1);
                f3 = shortMac.Substring(2, 1);
                f4 = shortMac.Substring(3, 1);
            }
            else if (shortMac.Length > 1)
            {
                f1 = "F";
                f2 = "F";
                f3 = shortMac.Substring(shortMac.Length - 2, 1);
                f4 = shortMac.Substring(shortMac.Length - 1, 1);
            }
            else
            {
                f1 = "F";
                f2 = "F";
                f3 = "0";
                f4 = shortMac.Substring(shortMac.Length - 1, 1);
            }

            // Example "1F", padded to F,F,1,F: z1 = 16*81%10 = 6, z2 = 17*63%10 = 1, z3 = 0, z4 =
            // 19*7%10 = 3. z5 = (7*3 + 3*7) % 10 = 2. The password starts pwdDict[3], [6], [0],
            // [1] = "3621", and the result is "36212222".
            int z1 = (int.Parse(f1, System.Globalization.NumberStyles.HexNumber) + 1) * 81 % 10;
            int z2 = (int.Parse(f2, System.Globalization.NumberStyles.HexNumber) + 2) * 63 % 10;
            // (x & 6) is 0, 2, 4 or 6, and each of these times 45 ends in 0, so z3 comes out 0 for
            // every input.
            int z3 = (int.Parse(f3, System.Globalization.NumberStyles.HexNumber) & 6) * 45 % 10;
            int z4 = (int.Parse(f4, System.Globalization.NumberStyles.HexNumber) + 4) * 7 % 10;
            int z5 = ((z1 + 1) * (z3 + 3) + (z2 + 2) * (z4 + 4)) % 10;
            hotspotPassword = pwdDict[z4] + pwdDict[z1] + pwdDict[z3] + pwdDict[z2];
            int z6 = int.Parse(pwdDict[z2]);
            // If the repeated digit would equal the fourth password digit (pwdDict[z2]), it is
            // moved by 5 modulo 10.
            if (z5 == z6)
            {
                z5 = (z5 + 5) % 10;
            }
            hotspotPassword = hotspotPassword + z5 + z5 + z5 + z5;
            return hotspotPassword;
        }

        #endregion
        /// <summary>
        /// Starts hotspot.
        /// Starts the hosted network on the machine and enables ICS
        /// automatically when configured.
        /// </summary>
        /// <returns></returns>
        public int StartHotspot()
        {
            // The SSID is generated first because that call may store the default password, which
            // is read on the next line.
            string ssid = GenerateHotspotSSID();
            string password = IniFile.Instance.GetHotspotPwd();

            Logger.Instance.Info(String.Format("Starting Wifi hotspot: id-[{0}]", ssid)); 

            // Result 0 means the hosted network started. Only then is ICS turned on, and only when
            // the auto-start setting is exactly "Y".
            int result = VirtualWifi.StartHostednetwork(ssid,password);
            if (result == 0 && IniFile.Instance.GetAutoStartICS().Equals("Y"))
            {
                // Instance is this same object. Setting IcsSwitch starts the ICS worker thread and
                // returns at once.
                Instance.IcsSwitch = true; //enable the ICS automatically based on the setting.
            }
            return result;
        }

        /// <summary>
        /// Stop the current hot spot.
        /// </summary>
        public void StopHotspotAsync()
        {
            // Clears icsSwitch without changing IcsState or raising a notice, so bound UI is not
            // told.
            VirtualWifi.StopHostednetworkNoResult();
            this.icsSwitch = false;
        }

        public int StopHotspotSync()
        {
            // Same as StopHotspotAsync but waits for the stop and returns its result code.
            int result = VirtualWifi.StopHostednetwork();
            this.icsSwitch = false;
            return result;
        }

		public bool StartMonitor()
		{
			// Starts at 2 so that an exception before the call returns false. Only 0 counts as
			// success. Failures are logged and the latest log line is reported through EventApi.
			int retVal = 2;
			CmdClient cmdClient = null;
			try
			{
				cmdClient = CmdClient.Instance;
				retVal = cmdClient.StartMonitor();
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex.Message);
				string latestLog = Logger.Instance.GetLatestLog();
				EventApi.AddfailedInfoSync(latestLog, "StartMonitorFailed");
			}
			return retVal == 0;
        }
        
        public bool StopMonitor()
        {
			// Same pattern as StartMonitor: result 0 means success, and an exception yields false
			// after being logged and reported.
			int retVal = 2;
			CmdClient cmdClient = null;
			try
			{
				cmdClient = CmdClient.Instance;
				retVal = cmdClient.StopMonitor();
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex.Message);
				string latestLog = Logger.Instance.GetLatestLog();
				EventApi.AddfailedInfoSync(latestLog, "StopMonitorFailed");
			}
			return retVal == 0;
        }

        public bool AutoRepair()
        {
			// Same pattern as StartMonitor, reported as "AutoRepairFailed".
			int retVal = 2;
			CmdClient cmdClient = null;
			try
			{
				cmdClient = CmdClient.Instance;
				retVal = cmdClient.AutoRepair();
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex.Message);
				string latestLog = Logger.Instance.GetLatestLog();
				EventApi.AddfailedInfoSync(latestLog, "AutoRepairFailed");
			}
			return retVal == 0;          	
        }

        /// <summary>
        /// Takes an ICS state reported from elsewhere and applies the class rule: 0 and 2 mean on.
        /// IcsState and IcsSwitch stay consistent and both notify.
        /// </summary>
        public void NotifyIcsState(int new_state)
        {
			try
			{
				bool icsOn;
				if (new_state == 0 || new_state == 2)
				{
					icsOn = true;
				}
				else
				{
					icsOn = false;
				}
				
				this.IcsState = new_state;
				this.icsSwitch = icsOn;
				this.NotifyPropertyChanged("IcsSwitch");
            }
			catch (Exception ex)
			{
				Logger.Instance.Error(ex.Message);
				string latestLog = Logger.Instance.GetLatestLog();
				EventApi.AddfailedInfoSync(latestLog, "NotifyIcsState");
			}
        }

        public void JoinGroup(int subnet, int port)
        {
            if (port <= 0)
            {
                port = TCP_PORT;
            }
            string ipSegmentFormat = "192.168.{0}.1";
            string tempHostIp = "";

            string[] ips = LocalIpManager.Instance.GetLocalWlanIp();
            if (ips.Length <= 0)
            {
                Logger.Instance.Info("no wlan ip");
                return;
            }
            string localIp = ips[0];
            if (subnet <= 0)
            {
                // just change last byte to 1

                byte[] localIpParts = System.Net.IPAddress.Parse(localIp).GetAddressBytes();
                // GetAddressBytes gives 4 bytes for IPv4, so index 3 is the last octet.
                localIpParts[3] = 1;
                TcpServerIp = new System.Net.IPAddress(localIpParts);
            }
            else
            {
                tempHostIp = String.Format(ipSegmentFormat, subnet);
                TcpServerIp = System.Net.IPAddress.Parse(tempHostIp);
            }

            Logger.Instance.Info(string.Format("join group [{0}:{1}] via [{2}]", TcpServerIp.ToString(), port, localIp));
            // The new client replaces tcpClient. CommandReceived is attached before
            // ConnectToServer so that no packet arrives before a handler is in place.
            this.tcpClient = new DmTcpClient(TcpServerIp, port);
            this.tcpClient.CommandReceived += this.CommandReceived;
            this.tcpClient.ConnectToServer();
        }

        public void JoinWlanGroup(System.Net.IPAddress hostIp, int port)
        {
            // Logged before defaulting, so the log shows the port as passed in.
            Logger.Instance.Info(string.Format("join wlan group [{0}:{1}]", hostIp.ToString(), port));
            if (port <= 0) port = TCP_PORT;
            this.TcpServerIp = hostIp;
            this.tcpClient = new DmTcpClient(hostIp, port);
            this.tcpClient.CommandReceived += this.CommandReceived;
            this.tcpClient.ConnectToServer();
        }

        private void TcpListenerWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // TCP listener is always at any ip address port 31637.
            Logger.Instance.Debug("Enter TcpListenerWorkerDoWork");
            // The host role overwrites the TcpServerIp field that the client role also uses.
            this.TcpServerIp = IPAddress.Any;

            if (this.TcpServerIp.Equals(System.Net.IPAddress.Parse(LOOPBACK)))
            {
                this.StopHotspotAsync();
                return;
            }

            this.tcpListenerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // Up to 10 bind attempts, 3 seconds apart, to wait for the port to be freed. Any
            // exception other than SocketException ends the worker at once.
            int sleepForRetry = 10;

            while (sleepForRetry > 0)
            {
                try
                {
                    // ReuseAddress only has effect when set before Bind.
                    this.tcpListenerSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    this.tcpListenerSocket.Bind(new IPEndPoint(IPAddress.Any, TCP_PORT));
                    sleepForRetry = 0;
                }
                catch (SocketException ex)
                {
                    Thread.Sleep(3000);
                    sleepForRetry--;
                    // Each failure is logged except the last one.
                    if (sleepForRetry != 0)
                    {
                        Logger.Instance.Error(String.Format("Bind to {0}:{1} failed ({2}), retrying...", this.TcpServerIp, TCP_PORT, ex.Message));
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex.Message);
                    return;
                }
            }

            try
            {
                // Backlog of 200 pending connections.
                this.tcpListenerSocket.Listen(200);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.Message);
                return;
            }

            while(true)
            {
                try
                {
                    // Accept blocks the worker thread until a client arrives. Any exception,
                    // including the one caused by StopTcpListening closing the socket, ends the
                    // loop.
                    this.CreateNewClientManager(this.tcpListenerSocket.Accept());
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex.Message);
                    break;
                }
                
            }
            Logger.Instance.Debug("Exit TcpListenerWorkerDoWork");
        }

        /// <summary>
        /// Creates a new DmTcpServerClientManager for incoming client connections
        /// </summary>
        /// <param name="socket">the new client's socket connection</param>
        private void CreateNewClientManager(Socket socket)
        {
            /*
             * Creates a new client manager for each incoming clients
             */
            DmTcpServerClientManager clientManager = new DmTcpServerClientManager(socket);

            // Handlers are attached before Start, so no command or disconnect raised by the new
            // manager is missed.
            clientManager.CommandReceived += this.CommandReceived;
            clientManager.Disconnected += this.ClientDisconnected;

            /* Check whether the client is re-connected from unexpected disconnection */
            this.CheckForAbnormalDC(clientManager);
            this.clients.Add(clientManager);
            clientManager.Start();
            
            this.UpdateConsole("Connected.", clientManager.RemoteClientIP, clientManager.RemoteClientPort);
        }

        /// <summary>
        /// A client that lost the old network may reconnect without the host having seen it leave.
        /// The old entry is dropped from the list by IP; the old manager object itself is not
        /// disconnected here.
        /// </summary>
        private void CheckForAbnormalDC(DmTcpServerClientManager mngr)
        {
            /* 
             * Check if the remote client disconnected in the old network, client 
             * might not be aware of this and now reconnect, so need to force remove 
             * it from the client list. 
             */
            if (this.RemoveClientManager(mngr.RemoteClientIP))
            {
                this.UpdateConsole("Disconnected.", mngr.RemoteClientIP, mngr.RemoteClientPort);
            }

        }

        /// <summary>
        /// Called when remote client disconnected from server or joined client disconnected from host
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ClientDisconnected(object sender, TcpConnectionEventArgs e)
        {
            // The user is looked up by IP string and told about before the connection is dropped
            // from clients. A disconnect from an IP with no known user still cleans up the list.
            DmUserHandle userHandle = DmUserHandleManager.Instance.FindUserByIpAddress(e.RemoteIp.ToString());
            if (userHandle != null)
            {
                if (OnClientDisconnected != null)
                {
                    OnClientDisconnected(userHandle);
                }
            }

            // Clean up the client
            if (this.RemoveClientManager(e.RemoteIp))
            {
                this.UpdateConsole("Disconnected.", e.RemoteIp, e.RemotePort);
            }
        }

        private bool RemoveClientManager(System.Net.IPAddress ip)
        {
            // Removes only the first manager whose IP matches and reports whether one was found.
            lock (this)
            {
                int i = this.IndexOfClient(ip);
                if (i != -1)
                {
                    this.clients.RemoveAt(i);
                    return true;
                }
                return false;
            }
        }

        // find a matching DmTcpServerClientManager instance by IP address
        private int IndexOfClient(System.Net.IPAddress ip)
        {
            // Linear scan that returns the first index whose remote IP matches, or -1. Callers
            // hold lock(this) around it.
            int i = -1;
            foreach (DmTcpServerClientManager c in this.clients)
            {
                i++;
                if (c.RemoteClientIP.Equals(ip))
                {
                    return i;
                }
            }

            return -1;
        }

        public void DisconnectSpecificClient(System.Net.IPAddress ip)
        {
            foreach (DmTcpServerClientManager c in this.clients)
            {
                if (c.RemoteClientIP.Equals(ip))
                {
                    // WillDisconnect is set before the entry is removed from the list. The break
                    // right after the removal matters: the foreach enumerator would throw if it
                    // went on over the changed list.
                    c.WillDisconnect = true;
                    RemoveClientManager(ip);
                    break;
                }
            }
        }

        /// <summary>
        /// Command received from TCP connection
        /// </summary>
        private void CommandReceived(object sender, CommandEventArgs e)
        {
			// Every exception is logged and swallowed, so a malformed packet or a failing
			// subscriber does not reach the connection object that raised the event. Command types
			// not listed are ignored.
			try 
			{
				if (e.DmTcpPacket.CommandHeader.CmdType == (byte)DmTcpCmdType.TCP_CMD_LOGIN_REQUEST)
				{
                    Logger.Instance.Debug("Login command received");
                    // The adapter and address dump is diagnostic output only, written before the
                    // login event is raised.
                    System.Collections.Generic.IList<IpHlpApi.IP_ADAPTER_ADDRESSES> adapters = IpHlpApi.GetIPAdapters(IpHlpApi.FAMILY.AF_INET);
                    foreach (IpHlpApi.IP_ADAPTER_ADDRESSES adapter in adapters)
                    {
                        System.Collections.Generic.IList<System.Net.IPAddress> addresses = IpHlpApi.GetUnicastIPAddresses(adapter);
                        Logger.Instance.Debug(adapter.FriendlyName);
                        foreach (System.Net.IPAddress address in addresses)
                        {
                            Logger.Instance.Debug(address.ToString());
                        }
                        Logger.Instance.Debug("---");
                    }

					this.OnLoginRequestReceived(new LoginRequestReceivedEventArgs(e.DmTcpPacket));
				}
                else if (e.DmTcpPacket.CommandHeader.CmdType == (byte)DmTcpCmdType.DM_CMD_HANDSHAKE)
				{
					string metaData = e.DmTcpPacket.MetaData;
					JObject rootObj = JObject.Parse(metaData);
					// The JSON "command" field picks the event, compared case-sensitively. Unknown
					// commands are ignored. A missing field makes cmd null and the exception is
					// caught below.
					string cmd = (string)rootObj["command"];
					if (cmd.Equals("ClientHeartBeat"))
                    {
						this.OnClientHeartBeatReceived(new HeartBeatReceivedEventArgs(e.DmTcpPacket));
					}
					else if (cmd.Equals("HostHeartBeat"))
                    {
						this.OnHostHeartBeatReceived(new HeartBeatReceivedEventArgs(e.DmTcpPacket));
					}
                    else if (cmd.Equals("Logout"))
                    {
                        Logger.Instance.Debug("Logout command received");
                        this.OnLogoutMsgReceived(new LogoutMsgReceivedEventArgs(e.DmTcpPacket));
                    }
					else if (cmd.Equals("ConfirmLogin"))
                    {
                        Logger.Instance.Debug("ConfirmLogin command received");
                        this.OnLoginConfirmationReceived(new LoginConfirmationReceivedEventArgs(e.DmTcpPacket));
					}
					else if (cmd.Equals("EvictMember"))
                    {
						this.OnEvictMemberReceived(new EvictMemberReceivedEventArgs(e.DmTcpPacket));
                        Logger.Instance.Debug("EvictMember command received");
					}
				}
                else if (e.DmTcpPacket.CommandHeader.CmdType == 4)
				{
					DmUserMsg userMsg = new DmUserMsg(e.DmTcpPacket.MetaData);
					if (userMsg.IsUserProtocol())
					{
						this.OnUserProtocolMsgReceived(new UserProtocolMsgReceivedEventArgs(e.DmTcpPacket));
					}

				}
                else if (e.DmTcpPacket.CommandHeader.CmdType == 7)
				{
                    DmFspMsg userMsg = new DmFspMsg(e.DmTcpPacket.MetaData);
					if (userMsg.IsFsp())
					{
						this.OnFspMessageReceived(new FspMessageReceivedEventArgs(e.DmTcpPacket));
					}
				}
                else if (e.DmTcpPacket.CommandHeader.CmdType == 2)
				{
					// A type 2 reply to a login request is a success. The sender's IP is stored as
					// the group address.
					if (e.DmTcpPacket.CommandHeader.LastCmd == (byte)DmTcpCmdType.TCP_CMD_LOGIN_REQUEST)
					{
                        this.OnLoginResponseReceived(new FenbeRia.LoginResponseEventArgs(true, e.DmTcpPacket));
                        DmWlanUserManager.Instance.GrpIp = e.DmTcpPacket.SenderIp.ToString();
					}
				}
                else if (e.DmTcpPacket.CommandHeader.CmdType == 1)
				{
					// A type 1 reply to a login request is a refusal.
					if (e.DmTcpPacket.CommandHeader.LastCmd == (byte)DmTcpCmdType.TCP_CMD_LOGIN_REQUEST)
					{
						this.OnLoginResponseReceived(new FenbeRia.LoginResponseEventArgs(false, e.DmTcpPacket));
					}
				}
                else if (e.DmTcpPacket.CommandHeader.CmdType == 11)
                {
                    var targetIp = Utilities.IpDisGen(e.DmTcpPacket.CommandHeader.IpAddr);
                    var myWlanIp = LocalIpManager.Instance.ChooseLocalIpByRemote(targetIp);
                    if (!("0.0.0.0".Equals(targetIp)) && myWlanIp != targetIp) {
                        /*Means some user has joined to net, request forward*/
                        this.OnFwdMessageReceived(new FwdMessageReceivedEventArgs(e.DmTcpPacket));
                    }
                    else
                    {
                        var metaData = e.DmTcpPacket.MetaData;
                        var rootObj = JObject.Parse(metaData);
                        if (rootObj == null)
                        {
                            Logger.Instance.Error("Message is empty. toIp=" + targetIp);
                            return;
                        }
                        if (rootObj.Property("ctrl") != null)
                        {
                            this.OnControlMessageReceived(rootObj);
                        }
                        else if (rootObj.Property("chat") != null)
                        {
                            this.OnChatMessageReceived(new ChatMessageReceivedEventArgs(e.DmTcpPacket));
                        }
                    }
				}
			}
			catch (Exception ex)
			{
                Logger.Instance.Debug("Exception caught, " + ex.Message);
			}
        }

        /// <summary>
        /// Sends the packet to the connected client whose IP is the packet's target.
        /// </summary>
        /// <param name="cmd"></param>
        private void SendCommandToTarget(DmTcpPacket cmd)
        {
            // Sends to the first connected client whose IP equals the packet's TargetIp. If none
            // matches, nothing is sent and nothing is reported.
            Logger.Instance.Debug("2.SendCommandToTarget");
            foreach (DmTcpServerClientManager c in this.clients)
            {
                if (c.RemoteClientIP.Equals(cmd.TargetIp))
                {
                    c.SendCommand(cmd);
                    break;
                }
            }
        }

        private void UpdateConsole(string status, IPAddress IP, int port)
        {
            // Console trace of connects and disconnects, with the current date and time.
            System.Console.WriteLine("Client {0}{1}{2} has been {3} ( {4}|{5} )", IP.ToString(), ":", port.ToString(), status, DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString());
        }

        /// <summary>
        /// This method is used to disconnect all the connected clients from the server.
        /// </summary>
        public void DisconnectClients()
        {
            // Under the lock RemoveClientManager takes, as each closed connection's receiver
            // removes itself from the list while this loop runs.
            lock (this)
            {
                // The count is re-read on each pass. Clear then drops all managers whether or not
                // their receivers have already removed themselves.
                if (clients.Count != 0)
                {
                    for (int i = 0; i < clients.Count; i++)
                    {
                        DmTcpServerClientManager client = clients.ElementAt(i);
                        client.Disconnect();
                        Logger.Instance.Debug("pcm+debug+disconnect");
                    }
                    this.clients.Clear();
                    GC.Collect();
                }
            }
        }

        /// <summary>
        /// Stop hot spot group
        /// </summary>
        public void StopHotSpotGroupAsync()
        {
            this.StopHotspotAsync();
        }

        public void StopHotSpotGroupSync()
        {
            this.StopHotspotSync();
        }

        public void StopClient()
        {
            // Only sets the flag on the client. tcpClient must exist, so a join must come first.
            this.tcpClient.WillDisconnect = true;
        }

        /// <summary>
        /// Shared counter for FSP sequence numbers. ++seqNo before use means the first message gets
        /// 1.
        /// </summary>
        private static int seqNo = 0;

        /// <summary>
        /// The lowest level function to send an FSP message to others.
        /// 
        /// As the host, the message goes directly to the target's connection;
        /// as a client, it goes to the host through our TCP client.
        /// </summary>
        /// <param name="msgBody">The message content</param>
        /// <param name="target">The target user handle</param>
        private void SendFspMessage(DmFspMsg msgBody, DmUserHandle target)
        {
            // The host reaches the target through the target's own connection. A client always
            // sends to the host, with the host's address in the header.
            bool isHost = DmUserHandleManager.Instance.IsMeHost();
			
			string localIp = LocalIpManager.Instance.ChooseLocalIpByRemote(target.IpAddr);
            System.Net.IPAddress localAddress = System.Net.IPAddress.Parse(localIp);

            String msgBodyString = msgBody.Packetize();
            Logger.Instance.Debug(msgBodyString);
            byte[] data = Encoding.UTF8.GetBytes(msgBodyString);

            DmPacketHeader header = new DmPacketHeader();
            header.CmdType = 7;//the cmd type is file protocol
            header.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
            // DataLen counts UTF-8 bytes, not characters, so a body containing "é" is one byte
            // longer than its string length.
            header.DataLen = data.Length;

            header.IpAddr = isHost ? Utilities.IPGen(System.Net.IPAddress.Parse(target.IpAddr)) : Utilities.IPGen(this.TcpServerIp);

            if (isHost)
            {
                // as a host, we must use tcp client hosted on this machine.
                DmTcpPacket pkt = new DmTcpPacket(localAddress, System.Net.IPAddress.Parse(target.IpAddr), header, msgBodyString);
                this.SendCommandToTarget(pkt); 
            }
            else
            {
                // as a client, we must have a chance to use our tcp client connected to remote.
                DmTcpPacket pkt = new DmTcpPacket(localAddress, this.TcpServerIp, header, msgBodyString);
                this.tcpClient.SendCommand(pkt);
            }
        }

		#region Message Sender

        /// <summary>
        /// This method is used to send back up message.
        /// </summary>
        public void SendBackupMessage(Newtonsoft.Json.Linq.JObject content, DmUserHandle target, int type)
        {
            string localIp = LocalIpManager.Instance.ChooseLocalIpByRemote(target.IpAddr);
            System.Net.IPAddress ip = System.Net.IPAddress.Parse(localIp);
            DmFspMsg msgBody = null;
            // Only types 0 and 1 build a message. Type 0 adds the "backup-complete" subject; type
            // 1 sends the content without a subject.
            if (type == 0)
            {
                msgBody = new DmFspMsg("MESSAGE", target.IpAddr, ip.ToString(), ++seqNo);
                msgBody.AddSubject("backup-complete");
            }
            else if (type == 1)
            {
                msgBody = new DmFspMsg("MESSAGE", target.IpAddr, ip.ToString(), ++seqNo);
            }
            msgBody.AppendBody(content);
            this.SendFspMessage(msgBody, target);
        }

		/// <summary>
		/// Sends files to the target user in one invite message.
		/// </summary>
		public void SendFilesToTarget(Newtonsoft.Json.Linq.JObject[] contents, DmUserHandle target, string[] files = null)
		{
            // Puts every content into one INVITE. Each node is changed in place with device, nick
            // name and time key, and is recorded as an upload before the message is sent. If
            // recording fails, it returns without sending, and records already added for earlier
            // nodes stay.
            string localIp = LocalIpManager.Instance.ChooseLocalIpByRemote(target.IpAddr);
            System.Net.IPAddress ip = System.Net.IPAddress.Parse(localIp);
            DmFspMsg msgBody = new DmFspMsg("INVITE", target.IpAddr, ip.ToString(), ++seqNo);
            msgBody.AddSubject("files");
            for (int i = 0; i < contents.Count(); i++)
            {
                Newtonsoft.Json.Linq.JObject node = contents[i];
                // JObject.Add throws if the property exists, so the same objects cannot be passed
                // twice. SendFilesToRemote re-creates them for each user for this reason.
                node.Add("device", target.UserProfile.Imei);
                node.Add("nick_name", target.DecodedName);
                node.Add("lKey", Utilities.CurrentTimeMillis().ToString());
                string cat = (string)node["category"];
                string path = (string)node["path"];

                if (cat == DmTransferConsts.LocalFileCategoryFolder)
                {
                    string subType = (string)node["subtype"];
                    string batchCate = (string)node["bat1_cat"];
                    if (subType == DmTransferConsts.LocalFileSubtypeDir)
                    {
                        // A folder without a batch category is cached on its own. A folder with
                        // one writes a batch cache of all the given files, and only when files is
                        // not null. Either way the cache's size replaces the node's size.
                        if (batchCate == null || batchCate == "")
                        {
                            //this is for one folder.
                            DmDirCacheFile dirCache = new DmDirCacheFile();
                            dirCache.WriteFile(target.UserProfile.Imei, path, null);
                            node["size"] = dirCache.dirSize;
                        }
                        else
                        {
                            //first folder of multi-folders, this is for batch of folders.
                            DmDirCacheFile dirCache = new DmDirCacheFile();
                            string title = (string)node["title"];
                            if (files != null)
                            {
                                dirCache.WriteBatchFile(target.UserProfile.Imei, files, title);
                                node["size"] = dirCache.dirSize;
                            }
                        }
                    }
                }
                msgBody.AppendBody(node);

                DmTransferHistory his;
                bool res = DmTransferManager.Instance.AddUploadRecord(node, out his, false);
                if (!res)
                {
                    Logger.Instance.Error("Can't add upload record in database.");
                    return;
                }
            }
            this.SendFspMessage(msgBody, target);
		}

        public void SendFilesToRemote(Newtonsoft.Json.Linq.JObject[] contents, string[] path = null)
        {
            // Every remote user gets its own objects made with JObject.FromObject, because
            // SendFilesToTarget adds properties to what it is given.
            foreach (DmUserHandle user in DmUserHandleManager.Instance.RemoteUserList)
            {
                Newtonsoft.Json.Linq.JObject[] jobjs = new Newtonsoft.Json.Linq.JObject[contents.Count()];
                for (int i = 0; i < jobjs.Count(); i++)
                {
                    jobjs[i] = Newtonsoft.Json.Linq.JObject.FromObject(contents[i]);
                }
                SendFilesToTarget(jobjs, user, path);
            }
        }

        /// <summary>
        /// This method is used to send "Transfer" message.
        /// </summary>
        public void SendTransferMessage(Newtonsoft.Json.Linq.JObject content, bool isHost, DmUserHandle target)
        {
			// Sends one content as an FSP MESSAGE with the "oneway-object" subject through the
			// usual host or client path.
			string localIp = LocalIpManager.Instance.ChooseLocalIpByRemote(target.IpAddr);
            System.Net.IPAddress ip = System.Net.IPAddress.Parse(localIp);
            DmFspMsg msgBody = new DmFspMsg("MESSAGE", target.IpAddr, ip.ToString(), ++seqNo);
            msgBody.AddSubject("oneway-object");
            msgBody.AppendBody(content);            
            this.SendFspMessage(msgBody, target);
        }

		#endregion


		#region Message Sender


		public void SendEvictMessage(DmUserHandle target)
        {
			// A null target is logged and nothing is sent.
			if (target == null) {
				Logger.Instance.Error("Evict user is null");
				return;
			}

            bool isHost = DmUserHandleManager.Instance.IsMeHost();

            string localIp = LocalIpManager.Instance.ChooseLocalIpByRemote(target.IpAddr);
            System.Net.IPAddress localAddress = System.Net.IPAddress.Parse(localIp);
			
			DmPacketHeader header = new DmPacketHeader();
            // Uses the handshake command type with a {command, commandContent} JSON body, the same
            // shape CommandReceived reads, so "EvictMember" raises EvictMemberReceived on the
            // receiver.
            header.CmdType = (byte)DmTcpCmdType.DM_CMD_HANDSHAKE;//the cmd type is communication command
            header.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();

            Newtonsoft.Json.Linq.JObject json = new Newtonsoft.Json.Linq.JObject();
            Newtonsoft.Json.Linq.JObject jsonCommandContent = new Newtonsoft.Json.Linq.JObject();
			jsonCommandContent.Add("userProfile", target.UserProfile.ConvertToJsonString());
			jsonCommandContent.Add("ipAddr", target.IpAddr);
            jsonCommandContent.Add("avatar", "");
			jsonCommandContent.Add("httpPort", target.HttpPort);
            json.Add("command", "EvictMember");
            json.Add("commandContent", jsonCommandContent);
            String msgBodyString = json.ToString();
            byte[] data = Encoding.UTF8.GetBytes(msgBodyString);
            header.DataLen = data.Length;

            header.IpAddr = isHost ? Utilities.IPGen(System.Net.IPAddress.Parse(target.IpAddr)) : Utilities.IPGen(this.TcpServerIp);

            if (isHost)
            {
                // as a host, we must use tcp client hosted on this machine.
                DmTcpPacket pkt = new DmTcpPacket(localAddress, System.Net.IPAddress.Parse(target.IpAddr), header, msgBodyString);
                this.SendCommandToTarget(pkt);
            }
            else
            {
                // as a client, we must have a chance to use our tcp client connected to remote.
                DmTcpPacket pkt = new DmTcpPacket(localAddress, this.TcpServerIp, header, msgBodyString);
                this.tcpClient.SendCommand(pkt);
            }
        }

		/// <summary>
		/// Forward the chat to others who's not sender.
		/// </summary>
        public void FwdChatMessage(string content, string senderIp)
        {
            // Used on the host to relay one member's chat to every other member. Each copy's
            // header carries the recipient's own IP, so the recipient's type 11 check finds its
            // own address and handles the message instead of forwarding it again.
            if(content == null) {
                return;
            }

            foreach (DmUserHandle user in DmUserHandleManager.Instance.RemoteUserList)
            {
                if (!user.IpAddr.Equals(senderIp))
                {
                    string localIp = LocalIpManager.Instance.ChooseLocalIpByRemote(user.IpAddr);

                    byte[] data = Encoding.UTF8.GetBytes(content);
                    DmPacketHeader header = new DmPacketHeader();
                    header.CmdType = 11;
                    header.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
                    header.DataLen = data.Length;

                    header.IpAddr = Utilities.IPGen(System.Net.IPAddress.Parse(user.IpAddr));

                    System.Net.IPAddress localAddress = System.Net.IPAddress.Parse(localIp);
                    DmTcpPacket pkt = new DmTcpPacket(localAddress, System.Net.IPAddress.Parse(user.IpAddr), header, content);
                    // Goes over the host's client connections only, so this path needs the host
                    // role.
                    this.SendCommandToTarget(pkt);
                }
            }
        }

        /// <summary>
        /// Send a chat message.
        /// </summary>
        /// <param name="content">The text, or the image path for an image message. Null sends nothing.</param>
        public void SendChatMessage(string content, int type = 1, int subtype = 0)
        {
            // Type 1 sends the text. Type 2 sends a photo JSON built for each user with the local
            // IP facing that user and that user's HTTP port. Any other type returns before
            // anything is sent. As a client, packets go to the host with the real recipient in the
            // header, and the host then raises FwdMessageReceived.
            if(content == null)
            {
                return;
            }

            // One record is shared by all users, so after the loop it holds the values for the
            // last user. It goes into history only when subtype is 1.
            var chatRecord = new DmChatTransferItem();
            chatRecord.Type = type;
            
            foreach (DmUserHandle user in DmUserHandleManager.Instance.RemoteUserList)
            {
				string localIp = LocalIpManager.Instance.ChooseLocalIpByRemote(user.IpAddr);
                JObject rootObj = new JObject();
                if (type == 1)
                {
                    chatRecord.Content = content;
                    rootObj.Add("content", content);
                }
                else if (type == 2)
                {
                    string json = DmTransferManager.CreateChatPhotoObject(content, localIp, user.HttpPort.ToString()).ToString();
                    rootObj.Add("content", json);
                    chatRecord.Content = json;
                    chatRecord.ThumbUrl = content;
                    chatRecord.FilePath = content;
                }
                else
                {
                    return;
                }
                rootObj.Add("device", Utilities.GetImei());
                rootObj.Add("chat", 0);
                rootObj.Add("nick", IniFile.Instance.GetLocalDeviceName());
                rootObj.Add("type", type);
                rootObj.Add("subtype", subtype);
                chatRecord.Device = user.UserProfile.Imei;
                chatRecord.NickName = IniFile.Instance.GetLocalDeviceName();
                chatRecord.Direction = TransferDirection.SendChat;
                byte[] data = Encoding.UTF8.GetBytes(rootObj.ToString());
                DmPacketHeader header = new DmPacketHeader();
                header.CmdType = 11;
                header.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
                header.DataLen = data.Length;

                header.IpAddr = Utilities.IPGen(System.Net.IPAddress.Parse(user.IpAddr));

                System.Net.IPAddress localAddress = System.Net.IPAddress.Parse(localIp);
                DmTcpPacket pkt = new DmTcpPacket(localAddress, System.Net.IPAddress.Parse(user.IpAddr), header, rootObj.ToString());
				bool isHost = DmUserHandleManager.Instance.IsMeHost();
                if (isHost) {
                    this.SendCommandToTarget(pkt);
                }
                else{
                    this.tcpClient.SendCommand(pkt);
                }
            }
            if (subtype == 1)
            {
                DmChatTransferManager.Instance.AddHistory(chatRecord);
            }
        }
#endregion

        #region for other component to send packet

        public void DoSendCommandToHost(DmTcpPacket packet)
        {
            // Does nothing before a join has created the TCP client.
            if (this.TcpClient != null)
            {
                this.TcpClient.SendCommand(packet);
            }
        }

        public void DoSendCommandToClient(DmTcpPacket packet)
        {
            // Same route the host uses internally: the first connected client whose IP matches
            // TargetIp.
            this.SendCommandToTarget(packet);
        }

        #endregion

        #region Event Invokers
        /// <summary>
        /// Implementation of OnLogoutMsgReceived event
        /// </summary>
        /// <param name="e"></param>
        private void OnLogoutMsgReceived(LogoutMsgReceivedEventArgs e)
        {
            // The null check skips the call when nobody subscribed. Handlers run on whichever
            // thread raised CommandReceived, before the packet handling returns.
            if (this.LogoutMsgReceived != null)
            {
                this.LogoutMsgReceived(this, e);
            }
        }
        
        /// <summary>
        /// Implementation of OnLoginResponseReceived event
        /// </summary>
        /// <param name="e"></param>
        private void OnLoginResponseReceived(LoginResponseEventArgs e)
        {
            if (this.LoginResponseReceived != null)
            {
                this.LoginResponseReceived(this, e);
            }
        }

        /// <summary>
        /// Implementation of OnHostHeartBeatReceived event
        /// </summary>
        /// <param name="e"></param>
        private void OnHostHeartBeatReceived(HeartBeatReceivedEventArgs e)
        {
            if (this.HostHeartBeatReceived != null)
            {
                this.HostHeartBeatReceived(this, e);
            }
        }

        /// <summary>
        /// Implementation of OnClientHeartBeatReceived event
        /// </summary>
        /// <param name="e"></param>
        private void OnClientHeartBeatReceived(HeartBeatReceivedEventArgs e)
        {
            if (this.CilentHeartBeatReceived != null)
            {
                this.CilentHeartBeatReceived(this, e);
            }
        }

        /// <summary>
        /// Implementation of OnUserProtocolMsgReceived event
        /// </summary>
        /// <param name="e"></param>
        private void OnUserProtocolMsgReceived(UserProtocolMsgReceivedEventArgs e)
        {
            if (this.UserProtocolMsgReceived != null)
            {
                this.UserProtocolMsgReceived(this, e);
            }
        }

        /// <summary>
        /// Implementation of OnLoginConfirmationReceived event
        /// </summary>
        /// <param name="e"></param>
        private void OnLoginConfirmationReceived(LoginConfirmationReceivedEventArgs e)
        {
            if (this.LoginConfirmationReceived != null)
            {
                this.LoginConfirmationReceived(this, e);
            }
        }

        /// <summary>
        /// Implementation of OnLoginRequestReceived event
        /// </summary>
        /// <param name="e"></param>
        private void OnLoginRequestReceived(LoginRequestReceivedEventArgs e)
        {
            if (this.LoginRequestReceived != null)
            {
                this.LoginRequestReceived(this, e);
            }
        }

        /// <summary>
        /// Implementation of OnEvictMemberReceived event
        /// </summary>
        /// <param name="e"></param>
        private void OnEvictMemberReceived(EvictMemberReceivedEventArgs e)
        {
            if (this.EvictMemberReceived != null)
            {
                this.EvictMemberReceived(this, e);
            }
        }


        /// <summary>
        /// Implementation of OnFspMessageReceived event
        /// </summary>
        /// <param name="e">Event argument</param>
        /// <remarks>Used for client protocol.</remarks>
        private void OnFspMessageReceived(FspMessageReceivedEventArgs e)
        {
            if (this.FspMessageReceived != null)
            {
                this.FspMessageReceived(this, e);
            }
        }

        /// <summary>
        /// Implementation of FwdMessageReceived event
        /// </summary>
        /// <param name="e">Event argument</param>
        private void OnFwdMessageReceived(FwdMessageReceivedEventArgs e)
        {
            if (this.FwdMessageReceived != null)
            {
                this.FwdMessageReceived(this, e);
            }
        }

		/// <summary>
        /// Implementation of OnChatMessageReceived event
		/// </summary>
        /// <param name="e">Event argument</param>
        /// <remarks>Used for processing chat message and photo partial message.</remarks>
        private void OnChatMessageReceived(ChatMessageReceivedEventArgs e)
        {
            if (this.ChatMessageReceived != null)
            {
                this.ChatMessageReceived(this, e);
            }
        }

        /// <summary>
        /// Implementation of OnControlMessageReceived event
        /// </summary>
        /// <param name="e">Event argument</param>
        /// <remarks>Used for processing control message</remarks>
        private void OnControlMessageReceived(JObject e)
        {
            // Passes the parsed JSON root directly instead of an event-args object.
            if (this.ControlMessageReceived != null)
            {
                this.ControlMessageReceived(this, e);
            }
        }

        #endregion

    }
}
