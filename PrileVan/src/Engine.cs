/*
 * Singleton state-machine host. The private constructor registers one State object per StateID and
 * subscribes to network, WLAN and network-interface events. Each of those events is handed to
 * whichever state is current, either as a StateMessage or as an interface event. Transition, under
 * a lock, updates current and previous, runs the exit hook and the old state's Exit, then the
 * enter hook and the new state's Entry. Start, Stop, Suspend and Resume open or close the
 * interface manager, the HTTP server, the WLAN listener and the TCP listener around transitions to
 * PreStarting or Idle. Bindable properties raise PropertyChanged so a UI can follow status,
 * folders, device name and hotspot settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using FenbeRia;
using System.IO;
using System.Net;
using System.Windows;
using Newtonsoft.Json.Linq;

namespace PrileVan
{
    /// <summary>
    /// Main engine of Raltero.
    /// Included all states.
    /// Handle port operation all layer.
    /// </summary>
    public class Engine : IStateContext, INotifyPropertyChanged
    {
        #region Singleton
        /// <summary>
        /// Built no later than the first access to Instance, so the constructor's event
        /// subscriptions exist before any caller gets the engine.
        /// </summary>
        private static readonly Engine instance = new Engine();
        #endregion

        #region Callbacks        
        /// <summary>
        /// Receives the state ID, the transition cause and the extra value given to Transition; the
        /// same shape serves both the exit and the enter notification.
        /// </summary>
        public delegate void StateChangedDelegate(StateID state, StateTransitionCause reason, object @var);
        public delegate void UIDisplayDelegate();
        public delegate void StateInteractDelegate(StateMessage msg, object @var);

        #endregion

        #region Public Properties
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Optional hooks called inside Transition while the lock is held. The exit hook gets the
        /// state being left and the enter hook the state being entered, each before that state's
        /// own Exit or Entry runs.
        /// </summary>
        public StateChangedDelegate OnStateExitDelegate { get; set; }
        public StateChangedDelegate OnStateEnterDelegate { get; set; }
        public UIDisplayDelegate BringWindowToTopDelegate { get; set; }
        public UIDisplayDelegate FileRecvDelegate { get; set; }
        public UIDisplayDelegate ChatMessageDelegate { get; set; }
        public StateInteractDelegate OnInteractDelegate { get; set; }

        string connectionStatus;
        string scanFolder;
        string defaultFolder;
        string customFolder;
        string fileSavePath;

        public string ConnectionStatus
        {
            get { return connectionStatus; }
            set
            {
                connectionStatus = value;
                NotifyPropertyChanged("ConnectionStatus");
            }
        }
        

        public string ScanFolder
        {
            get { return scanFolder; }
            set
            {
                scanFolder = value;
                NotifyPropertyChanged("ScanFolder");
            }
        }
        public string DefaultFolder
        {
            get { return defaultFolder; }
            set
            {
                defaultFolder = value;
                NotifyPropertyChanged("DefaultFolder");
            }
        }
        public string CustomFolder
        {
            get { return customFolder; }
            set
            {
                customFolder = value;
                NotifyPropertyChanged("CustomFolder");
            }
        }
        


        public String FileSavePath
        {
            get { return fileSavePath; }
            set
            {
                fileSavePath = value;
                NotifyPropertyChanged("FileSavePath");
            }
        }


        #region Local Device Name
        /// <summary>
        /// Starts as the machine's host name; GetInfoFromIni replaces it with the stored name when
        /// one is set.
        /// </summary>
        private string localName = Dns.GetHostName();
        public string LocalDeviceName
        {
            get { return localName; }
            set
            {
                localName = value;
                NotifyPropertyChanged("LocalDeviceName");
            }
        }
        #endregion

        #region Hotspot Related
        private string hotspotPwd;
        public string HotspotPwd
        {            
            // Only an empty string triggers generation from SsidName, and the generated value is
            // cached in the field without raising PropertyChanged. Example: when GetInfoFromIni
            // stores an empty password, the first read derives one from the SSID generated just
            // before it.
            get {
                if (hotspotPwd == "")
                { 
                    hotspotPwd = NetworkManager.Instance.GeneratePasswordFromSsid(SsidName);
                }

                return hotspotPwd; 
            }
            set { hotspotPwd = value; NotifyPropertyChanged("HotspotPwd"); }
        }

        private string ssidName;
        public string SsidName
        {
            get { return ssidName; }
            set { ssidName = value; NotifyPropertyChanged("SsidName"); }
        }

        private bool isHotspotStarted;
        public bool IsHotspotStarted
        {
            get { return isHotspotStarted; }
            set { 
                isHotspotStarted = value;
                NotifyPropertyChanged("IsHotspotStarted");
            }
        }

        private int startHotspotResult;
        public int StartHotspotResult
        {
            get { return startHotspotResult; }
            set { 
                startHotspotResult = value;
                NotifyPropertyChanged("StartHotspotResult");
            }
        }

        #endregion

        /// <summary>
        /// Reference to the entire array of states Engine owns
        /// </summary>
        public Dictionary<StateID, State> States { get { return states; } }

        /// <summary>
        /// Get singleton instance of the Engine
        /// </summary>
        public static Engine Instance { get { return instance; } }


        #endregion

        /// <summary>
        /// Serializes Transition so two threads cannot interleave the current/previous update with
        /// the Exit and Entry calls.
        /// </summary>
        object transitionLock = new object();

        /// <summary>
        /// Our horrendous state machine
        /// </summary>
        Dictionary<StateID, State> states = new Dictionary<StateID, State>();

        /// <summary>
        /// Private, so Instance is the only Engine.
        /// </summary>
        private Engine()
        {
            // Initialize all states
            current = StateID.EndOfStateID;
            previous = StateID.Idle;
    
            IsHotspotStarted = false;

            states[StateID.Idle] = new StateIdle(this);
            states[StateID.HotSpotStarting] = new StateHotSpotStarting(this);
            states[StateID.HotSpotStarted] = new StateHotSpotStarted(this);
            states[StateID.HotSpotJoining] = new StateHotSpotJoining(this);
            states[StateID.HotSpotJoined] = new StateHotSpotJoined(this);
            states[StateID.WlanStarting] = new StateWlanStarting(this);
            states[StateID.WlanStarted] = new StateWlanStarted(this);
            states[StateID.WlanJoining] = new StateWlanJoining(this);
            states[StateID.WlanJoined] = new StateWlanJoined(this);
            states[StateID.WlanReady] = new StateWlanReady(this);
            states[StateID.AllStarting] = new StateAllStarting(this);
            states[StateID.AllStarted] = new StateAllStarted(this);
            states[StateID.Failed] = new StateFailed(this);
            states[StateID.PreStarting] = new StatePreStarting(this);
            // EndOfStateID maps to null. Before the first Transition, the ContainsKey checks in
            // Execute, HandleMessage and HandleNiEvent therefore succeed and then skip the null
            // state, and the first Transition runs no Exit.
            states[StateID.EndOfStateID] = null;

            // The network handlers below only forward to the current state; they are subscribed
            // once here because the singleton is built once.
            NetworkManager.Instance.LogoutMsgReceived += new LogoutMsgReceivedEventHandler(HandleLogoutMsgReceived);
            NetworkManager.Instance.LoginRequestReceived += new LoginRequestReceivedEventHandler(HandleLoginReqReceived);
            NetworkManager.Instance.LoginResponseReceived += new LoginResponseEventHandler(HandleLoginRespReceived);
            NetworkManager.Instance.LoginConfirmationReceived += new LoginConfirmationReceivedEventHandler(HandleLoginConfirmationReceived);           
            NetworkManager.Instance.HostHeartBeatReceived += new HostHeartBeatReceivedEventHandler(HandleHostHeartBeatReceived);
            NetworkManager.Instance.CilentHeartBeatReceived += new ClientHeartBeatReceivedEventHandler(HandleClientHeartBeatReceived);                       
            NetworkManager.Instance.UserProtocolMsgReceived += new UserProtocolMsgReceivedEventHandler(HandleUserProtocolMsgReceived);
            NetworkManager.Instance.FspMessageReceived += new FspMessageReceivedEventHandler(HandleFspMessageReceived);
            NetworkManager.Instance.FwdMessageReceived += new FwdMessageReceivedEventHandler(HandleFwdMessageReceived);
            WlanManager.Instance.AcceptWlanInvite+=new WlanManager.AcceptWlanInviteEventHandler(HandleAcceptWlanInvite);

            // Chat message
            NetworkManager.Instance.ChatMessageReceived += new ChatMessageReceivedEventHandler(HandleChatMessageReceived);
            NetworkManager.Instance.EvictMemberReceived += new EvictMemberReceivedEventHandler(HandleEvictMemberReceived); 
             
            NetworkManager.Instance.OnClientDisconnected += new NetworkManager.DmClientDisconnectDelegate(HandlClientDisconnect);
            
            // Kept in a field so Start, Stop, Suspend and Resume open and close the same manager.
            niManager = DmNiEventManager.Instance;
            niManager.OnDmNiEvent += new DmNiEventManager.DmNiEventDelegate(HandleNiEvent);            
        }

        /// <summary>
        /// Start the engine with our start-up shut-down cycle
        /// </summary>
        public void Start()
        {
            // First startup
            State.Start();

            // Set connection status to listen
            niManager.Open();

            // Reads saved folders and names before the HTTP server and listeners start, so
            // FileSavePath and the Raltero folder are already set when those begin.
            GetInfoFromIni();           
            DmHttpServer.Instance.StartServer();

            WlanManager.Instance.StartWlanListener();
            NetworkManager.Instance.StartTcpListening();

            IsSsidChecked = true;
            // This first transition leaves the null EndOfStateID placeholder, so no Exit runs;
            // PreStarting's Entry receives EngineStart.
            Transition(StateID.PreStarting, StateTransitionCause.EngineStart);
          
        }

        /// <summary>
        /// Closes the interface manager and all listeners first, then moves to Idle so the current
        /// state's Exit runs, and calls State.Stop last. If the engine is already Idle, the
        /// transition is ignored with a warning.
        /// </summary>
        public void Stop()
        {
            niManager.Close();
           
            DmHttpServer.Instance.StopServer();
            WlanManager.Instance.StopWlanListener();
            NetworkManager.Instance.StopTcpListening();
            Transition(StateID.Idle, StateTransitionCause.EngineStop);
            State.Stop();
        }

        /// <summary>
        /// Closes the same services as Stop but performs no transition, so current and previous are
        /// kept for Resume.
        /// </summary>
        public void Suspend()
        {
            niManager.Close();
            DmHttpServer.Instance.StopServer();
            WlanManager.Instance.StopWlanListener();
            NetworkManager.Instance.StopTcpListening();
        }

        public void Resume()
        {
            niManager.Open();            
            DmHttpServer.Instance.StartServer();
            WlanManager.Instance.StartWlanListener();
            NetworkManager.Instance.StartTcpListening();
            // The cause tells PreStarting whether the interface manager asked for a network
            // repair. If the engine is already in PreStarting, the transition is dropped as a
            // same-state move.
            if (niManager.IsNeedRepairWhenResume())
            {
                Transition(StateID.PreStarting, StateTransitionCause.NetworkRepair);
            }
            else
            {                
                Transition(StateID.PreStarting, StateTransitionCause.EngineStart);
            } 
        }

        /// <summary>
        /// Transition to another state
        /// </summary>
        /// <param name="id">The ID of the new state</param>
        /// <param name="reason">Cause of the transition, see also: StateTransitionCause</param>
        /// <param name="var">The state/extra variable to pass into the transition method</param>
        public void Transition(StateID id, StateTransitionCause reason, object @var = null)
        {
            // The lock is reentrant for the same thread, so an Entry or Exit that calls Transition
            // nests instead of blocking; other threads wait.
            lock (transitionLock)
            {
                Logger.Instance.Debug(String.Format("Enter Transition, id={0}, cause={1}, var={2}", id, reason, @var));
                if (States.ContainsKey(id) == true)
                {
                    // Example: with current HotSpotJoined and id Idle, previous becomes
                    // HotSpotJoined and current becomes Idle. Then the exit hook and
                    // HotSpotJoined's Exit run, followed by the enter hook and StateIdle's Entry.
                    if (id != current)
                    {
                        State curState = States[current];
                        State nextState = States[id];

                        // current and previous change before Exit runs, so GetCurrentState already
                        // returns the new id from inside the old state's Exit.
                        previous = current;
                        current = id;

                        // Null only for the EndOfStateID placeholder, that is, on the first
                        // transition after construction.
                        if (curState != null)
                        {
                            if (OnStateExitDelegate != null)
                                OnStateExitDelegate(previous, reason, @var);

                            curState.Exit(reason, @var);
                        }

                        if (OnStateEnterDelegate != null)
                            OnStateEnterDelegate(id, reason, @var);

                        nextState.Entry(reason, @var);
                    }
                    else
                    {
                        Logger.Instance.Warn("Transfering to the same state is not allowed (ignored)");
                    }
                }
                else
                {
                    Logger.Instance.Error(String.Format("The State ID {0} was not found in the state bank", id));
                }

                Logger.Instance.Debug("Exit Transition");
            }
        }




        /// <summary>
        /// Update UI
        /// </summary>
        /// <param name="status"></param>
        public void Update(object status)
        {
            // The cast throws InvalidCastException for a non-string status; a null status sets
            // ConnectionStatus to null.
            ConnectionStatus = (string)status;
        }

        /// <summary>
        /// Is Ssid checked ?
        /// </summary>
        public bool IsSsidChecked { get; set; }

        public StateID GetCurrentState()
        {
            return current;
        }

        public DmNiEventManager GetNiManager()
        {
            return niManager;
        }

        /// <summary>
        /// Execute the command
        /// </summary>
        /// <param name="cmd"></param>
        public virtual void Execute(UICmd cmd)
        {
            // The command runs later on a thread-pool thread and looks up current only when it
            // runs, so a transition in between decides which state executes it. Execute returns at
            // once with no result.
            if (States.ContainsKey(current))
            {
                ThreadPool.QueueUserWorkItem((obj) =>
                {
                    var curState = States[current];
                    if (curState != null)
                    {
                        curState.Execute(cmd);
                    }
                });
            }
            else
            {
                Logger.Instance.Error("current state is null");
            }
        }


        /// <summary>
        /// Runs synchronously on the caller's thread and reads current without taking
        /// transitionLock; before the first transition the null placeholder makes it a no-op.
        /// </summary>
        public void HandleMessage(StateMessage message, object @var = null)
        {
            if (States.ContainsKey(current))
            {
                State curState = States[current];
                if (curState != null)
                {
                    curState.HandleMessage(message, @var);
                }
            }
        }

        

        // Notify this window the change of the properties
        private void NotifyPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

         
        #region Network message Event handling...
        /// <summary>
        /// Each handler from here on maps one network event to a StateMessage and passes the packet
        /// as the extra value; the current state decides the outcome.
        /// </summary>
        void HandleLoginReqReceived(object sender, LoginRequestReceivedEventArgs e)
        {
            Logger.Instance.Info("login req received " + e.TcpPacket.SenderIp);
            HandleMessage(StateMessage.LoginReqReceived, e.TcpPacket);
        }

        void HandleLogoutMsgReceived(object sender, LogoutMsgReceivedEventArgs e)
        {
            HandleMessage(StateMessage.LogoutReceived, e.TcpPacket);
        }




        private void HandleAcceptWlanInvite(object sender, AcceptWlanInviteEventArgs e)
        {
            
            Logger.Instance.Info("wlan invite received " + e.Host.Ip);
            // Invites are dropped while the remote user list is non-empty; only with an empty list
            // does the current state receive the inviting host.
            if (DmUserHandleManager.Instance.RemoteUserList.Count > 0)
            {
                Logger.Instance.Info("ignore invite because RemoteUserList.Cout=" + DmUserHandleManager.Instance.RemoteUserList.Count);
                return;
            }
            
                HandleMessage(StateMessage.WlanInviteReceived, e.Host);
        }

        void HandleLoginRespReceived(object sender, LoginResponseEventArgs e)
        {
            // Accepted and refused responses become two separate messages carrying the same
            // packet.
            if (e.Accepted)
            {
                HandleMessage(StateMessage.LoginAckRespReceived, e.TcpPacket);
            }
            else
            {
                HandleMessage(StateMessage.LoginNackRespReceived, e.TcpPacket);
            }
        }

        void HandleEvictMemberReceived(object sender, EvictMemberReceivedEventArgs e)
        {
            HandleMessage(StateMessage.EvictMember, e.TcpPacket);
        }


        void HandleHostHeartBeatReceived(object sender, HeartBeatReceivedEventArgs e)
        {
            HandleMessage(StateMessage.HostHeartBeatReceived, e.TcpPacket);
        }

        void HandleClientHeartBeatReceived(object sender, HeartBeatReceivedEventArgs e)
        {
            HandleMessage(StateMessage.ClientHeartBeatReceived, e.TcpPacket);
        }

        void HandleUserProtocolMsgReceived(object sender, UserProtocolMsgReceivedEventArgs e)
        {
            HandleMessage(StateMessage.UserProtocolMsgReceived, e.TcpPacket);
        }

        void HandleLoginConfirmationReceived(object sender, LoginConfirmationReceivedEventArgs e)
        {
            HandleMessage(StateMessage.LoginConfirmationReceived, e.TcpPacket);
        }

        void HandleFspMessageReceived(object sender, FspMessageReceivedEventArgs e)
        {
            HandleMessage(StateMessage.FspMsgReceived, e.TcpPacket);
        }

        void HandleFwdMessageReceived(object sender, FwdMessageReceivedEventArgs e)
        {
            HandleMessage(StateMessage.FwdMsgReceived, e.TcpPacket);
        }
 

        /// <summary>
        /// Chat message received when you are the lan host
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void HandleChatMessageReceived(object sender, ChatMessageReceivedEventArgs e)
        {
            HandleMessage(StateMessage.ChatMsgReceived, e.TcpPacket);
        }
        
        #endregion

        #region Utilities Callbacks

        /// <summary>
        /// Both helpers call their UI delegate synchronously on the calling thread and do nothing
        /// when it is unset.
        /// </summary>
        public void DoBringWindowToTop()
        {
            if (BringWindowToTopDelegate != null)
            {
                BringWindowToTopDelegate();
            }
        }

        public void InvokeFileRecvCallback()
        {
            if (FileRecvDelegate != null)
            {
                FileRecvDelegate();
            }
        }

        #endregion


        #region Helper methods
 

        /// <summary>
        /// Get values (such as file save path) from ini file        
        /// </summary>
        public void GetInfoFromIni()
        {
            // N/A from the ini, or a path that no longer exists, is replaced by the default save
            // path and written back, so the next start reads an existing folder.
            FileSavePath = IniFile.Instance.GetFileSavePath();
            if (FileSavePath.Equals("N/A") || !Directory.Exists(FileSavePath))
            {
                FileSavePath = Utilities.GetDefaultFileSavePath();
                IniFile.Instance.SetFileSavePath(FileSavePath);
            }
            RalteroFolderManager.SetRalteroFolder(FileSavePath);

            // The default and scan folders fall back to the save path when missing or empty and
            // are written back. They are assigned to the fields directly, so no PropertyChanged is
            // raised for them.
            defaultFolder = IniFile.Instance.GetDefaultfold();
            if (!Directory.Exists(defaultFolder) || defaultFolder.Equals(""))
            {
                defaultFolder = FileSavePath;
                IniFile.Instance.SetDefaultfold(defaultFolder);
            }

            scanFolder = IniFile.Instance.GetScanfold();
            if (!Directory.Exists(scanFolder) || scanFolder.Equals(""))
            {
                scanFolder = FileSavePath;
                IniFile.Instance.SetScanfold(scanFolder);
            }

            // An empty stored name falls back to the host name, which is then saved.
            LocalDeviceName = IniFile.Instance.GetLocalDeviceName();
            if (LocalDeviceName == "") 
            {
                LocalDeviceName = Dns.GetHostName();
                IniFile.Instance.SetLocalDeviceName(LocalDeviceName);
            }

            // The SSID is regenerated on every call and set before the password, because an empty
            // stored password makes the HotspotPwd getter derive one from SsidName.
            SsidName = NetworkManager.Instance.GenerateHotspotSSID();
            HotspotPwd = IniFile.Instance.GetHotspotPwd();
        }
        #endregion

        #region CameraPoint Related

        private DmNiEventManager niManager;
        #endregion

        #region Ethernet Wifi Related
        /// <summary>
        /// Forwards interface-manager events to the current state; like HandleMessage, it is a
        /// no-op before the first transition.
        /// </summary>
        private void HandleNiEvent(DmNiType type, DmNiStatus status, object @var)
        {
            if (States.ContainsKey(current))
            {
                State curState = States[current];
                if (curState != null)
                {
                    curState.HandleNiEvent(type, status, @var);
                }
            }
        }
        #endregion


        #region Event Listener
        /// <summary>
        /// Callback method when client disconnect
        /// </summary>
        /// <param name="user"></param>
        private void HandlClientDisconnect(DmUserHandle user)
        {
            // The disconnected user's handle is the extra value given to the current state.
            HandleMessage(StateMessage.ClientDisconnected, user);
        }

        #endregion

        #region State
        /// <summary>
        /// Current state
        /// </summary>
        StateID current;

        /// <summary>
        /// Previous state
        /// </summary>
        StateID previous; 

        #endregion
    }
}
