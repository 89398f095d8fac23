/*
 * Keeps Internet Connection Sharing running between a public (upstream) connection and a private
 * connection at a fixed address, using one background worker. OpenIcs, CloseIcs, StartMointor,
 * StopMonitor, QueryIcsStatus and the NetworkMonitor notifications only put NetworkEventArgs on a
 * queue. MessageDispatcher takes them off one at a time, and NetworkEventProcess routes each one
 * to a handler, so all handlers run on that single worker thread. The handlers test the pair with
 * IsNeedRepair and rebuild sharing through IcsAuto or IcsLite. OpenIcs must be called first,
 * because Enqueue drops events while the worker is not running.
 */
using System;
using System.Threading;
using NETCONLib;
using System.Net.NetworkInformation;
using System.ComponentModel;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SolriTor
{
    /// <summary>
    /// Used only through the static Instance. Its private constructor registers NetworkEventAsync
    /// with NetworkMonitor and attaches MessageDispatcher to the worker, but does not start the
    /// worker; only OpenIcs starts it.
    /// </summary>
    class IcsController
    {
        //自身实例
        static IcsController m_Instance = new IcsController();
        //公共的连接对象
        private NetConnectionProperty m_ncpPublic;//public
        /// <summary>
        /// Both connection fields stay null until ConnectionManager.GetIcsConnections fills them,
        /// and Close sets them back to null, so the code checks them for null before touching their
        /// adapters.
        /// </summary>
        private NetConnectionProperty m_ncpPrivate;//private
        //Zapya分享的IP地址
        static readonly string PRIVATE_IP_ADDRESS = "192.168.137.1";
        /// <summary>
        /// Gate for automatic repair: while it is false, NetworkEventProcess drops network-change
        /// codes and DetectNetwork does nothing. Only StartMointorSync sets it, which needs a
        /// private connection, and StopMonitorSync clears it.
        /// </summary>
        private bool bMonitored = false;

        /// <summary>
        /// Counts consecutive IcsLite failures; a success resets it to zero, and so does each
        /// OpenIcsSync that has to rebuild sharing.
        /// </summary>
        private int _icsTryCnt = 0;

        /// <summary>
        /// True while the dispatcher is handling one event; WaitEventDone polls it.
        /// </summary>
        private bool bEventRunning = false;

        /// <summary>
        /// Last known sharing state as a CmdClient code. OpenIcs and CloseIcs set the OPENING or
        /// CLOSING value at once, and the worker replaces it when the command finishes.
        /// </summary>
        private int IcsState = CmdClient.ICS_CLOSED;

        /// <summary>
        /// Runs MessageDispatcher; its IsBusy flag also decides whether Enqueue accepts events.
        /// </summary>
        BackgroundWorker messageDispatchThread = new BackgroundWorker();
        Queue<NetworkEventArgs> eventQueue = new Queue<NetworkEventArgs>();
        /// <summary>
        /// Wakes the dispatcher after each Enqueue. Because it resets itself, several Set calls
        /// before one wait collapse into a single wake, which is why the loop also tries to dequeue
        /// after a timed-out wait.
        /// </summary>
        AutoResetEvent eventNotifier = new AutoResetEvent(false);
        /// <summary>
        /// Guards every access to eventQueue, which the dispatcher and the calling threads share.
        /// </summary>
        object eventLock = new object();
        static readonly int MUTEX_WAIT_TIME = 30 * 1000;//30 secs

        public static IcsController Instance
        {
            get { return m_Instance; }
        }

        //构造函数
        IcsController()
        {
            //注册网络事件通知处理函数
            NetworkMonitor.Instance.RegEventHandler(new NetworkDispatcher(this.NetworkEventAsync));
            //用户分享当前网络，启动网络事件消息的处理线程
            messageDispatchThread.DoWork += new DoWorkEventHandler(MessageDispatcher);
        }
        //关闭分享服务对象/ 释放资源
        private void Close()
        {
            //重置网络接口对象为了下次启动重新查询
            m_ncpPublic = null;
            m_ncpPrivate = null;
            //重置状态为已经停止分享
            IcsState = CmdClient.ICS_CLOSED;
            //退出网络资源收集服务
            NetworkListCollector.Instance.Close();
            //关闭ICS服务管理对象
            IcsManager.Instance.Close();
        }
        //同步网络事件处理(使用异步事件处理线程)
        private void Enqueue(NetworkEventArgs e)
        {
            // Events that arrive while the worker is not running are dropped, not kept: before the
            // first OpenIcs, or after the dispatcher loop has exited, nothing is queued.
            lock (eventLock)
            {
                if (this.messageDispatchThread.IsBusy)
                {
                    this.eventQueue.Enqueue(e);
                    this.eventNotifier.Set();
                } 
            }

        }

        /// <summary>
        /// Drops all pending events. OpenIcs, CloseIcs and StopMonitor call it first, so their
        /// command is the next one handled unless other events arrive in between.
        /// </summary>
        private void ClearQueue()
        {
            lock (eventLock)
            {
                if (this.eventQueue.Count > 0)
                {
                    this.eventQueue.Clear();
                }
            }
        }

        private bool Dequeue(out NetworkEventArgs e)
        {
            // The NONE placeholder keeps the out parameter assigned when the queue is empty and
            // false is returned.
            e = new NetworkEventArgs(Guid.Empty, NetworkEvent.NONE);
            lock (eventLock)
            {
                if (this.eventQueue.Count > 0)
                {
                    e = this.eventQueue.Dequeue();
                    return true;
                }
            }
            return false;
        }

        //异步事件处理
        private void NetworkEventAsync(Object sender, NetworkEventArgs arg)
        {            
            //放到队列中 等公共线程循环依次处理
            Enqueue(arg);
        }
        //同步事件处理(使用公共线程循环依次处理网络事件)
        private void NetworkEventSync(Object sender, DoWorkEventArgs arg)
        {
            try
            {
                // Exceptions from a handler are logged here, so one failing event does not end the
                // dispatcher loop.
                NetworkEventProcess((NetworkEventArgs)arg.Argument);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("NetworkEventSync error: " + ex.ToString());
            }            
        }

        //检查公用网络连接是否无效
        private bool IsSharingDisabled(NetConnectionProperty ncPublic)
        {
            // A missing public connection counts as not disabled, so DetectNetwork takes no action
            // until a public connection is known.
            if (ncPublic == null)
            {
                return false;
            }
            //分享已经禁用
            if (!ncPublic.adapter.iConfig.SharingEnabled)
            {
                Logger.Instance.Warn("IsSharingDisabled PUBLIC SHARING DISABLED");
                return true;
            }
            //分享类型错误
            if (ncPublic.adapter.iConfig.SharingConnectionType != tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC)
            {
                Logger.Instance.Warn("IsSharingDisabled PUBLIC SharingConnectionType  is not PUBLIC");
                return true;
            }
            
            return false;
        }
        //处理网络事件(状态变化/网络变化)
        private void NetworkEventProcess(NetworkEventArgs arg)
        {
            if (arg == null)
            {
                Logger.Instance.Info("illegal arg");
                return;
            }
            // Each QueryIcsStatus call queues a DETECT, so that code is not logged; every other
            // code is.
            switch (arg.code)
            {
                case NetworkEvent.DETECT:
                    break;
                default:
                    Logger.Instance.Info("solritor networkmonitor receive events: " + arg.code);
                    break;
            }
            // Relies on the order of NetworkEvent values: while monitoring is off, codes below
            // DETECT are dropped, and codes at or above DETECT pass through. DetectNetwork then
            // checks bMonitored on its own.
            if (!bMonitored && arg.code < NetworkEvent.DETECT)
            {
                return;
            }

            switch (arg.code)
            {
                case NetworkEvent.DISCONNECT:
                    HandleDisconnect(arg.nwId);
                    break;
                case NetworkEvent.CONNECTED:
                    HandleConnected(arg.nwId);
                    break;
                case NetworkEvent.CONNECTEDTOINTERNET:
                    HandleConnectedToInternet(arg.nwId);
                    break;
                case NetworkEvent.ADDED:
                    HandleNetworkAdded(arg.nwId);
                    break;
                case NetworkEvent.DELETED:
                    HandleNetworkDeleted(arg.nwId);
                    break;
                case NetworkEvent.PROPERTY_CHANGE_CONNECTION:
                    HandlePropertyChangeConnection(arg.nwId);
                    break;
                case NetworkEvent.DETECT:
                    DetectNetwork();
                    break;
                case NetworkEvent.OPEN_ICS:
                    OpenIcsSync();
                    break;
                case NetworkEvent.CLOSE_ICS:
                    CloseIcsSync();
                    break;
                case NetworkEvent.STOP_MONITOR:
                    StopMonitorSync();
                    break;
                case NetworkEvent.START_MONITOR:
                    StartMointorSync();
                    break;
            }   
        }

        /// <summary>
        /// Null-safe, so handlers can compare an event's network id with a connection that has not
        /// been found yet.
        /// </summary>
        private bool IsNetwork(NetConnectionProperty nc, Guid nwid)
        {
            if (nc == null)
                return false;

            return nc.IsNetwork(nwid);
        }

        //记录状态，便于调试呀
        protected string CurrentConnectionStatus(string prefix, NetConnectionProperty ncProp)
        {
            // Builds "prefix: adapter name,network name,status,adapter guid" for the log, or
            // "prefix: NO" for a null connection. The status is INTERNET, LOCAL or NO NETWORK,
            // tested in that order. If a COM call throws, only "prefix: " is returned.
            StringBuilder sb = new StringBuilder();
            //USE,iProps.Name,INTERNET,iProps.Guid
            sb.Append(prefix + ": ");
            if (ncProp == null)
            {
                sb.Append("NO");
            }
            else
            {
                string eStatus = "NO NETWORK";
                try
                {
                    if (ncProp.iNetConn.IsConnectedToInternet)
                    {
                        eStatus = "INTERNET";
                    }
                    else if (ncProp.iNetConn.IsConnected)
                    {
                        eStatus = "LOCAL";
                    }
                    sb.AppendFormat("{0:s},{1:s},{2:s},{3:s}",
                        ncProp.adapter.iProps.Name.ToString(),
                        ncProp.iNetwork.GetName().ToString(),
                        eStatus,
                        ncProp.adapter.iProps.Guid);
                }    
                catch(Exception ex)
                {
                    Logger.Instance.Error("CurrentConnectionStatus error: " + ex.ToString());
                }     
            }
            return sb.ToString();
        }

        private bool DetectNetwork()
        {
            // Driven by the DETECT events that QueryIcsStatus queues. It runs the full IcsAuto
            // path only when the current public connection has sharing off or shares as a
            // non-public type.
            if (!bMonitored)
            {
                return true;
            }

            if (IsSharingDisabled(m_ncpPublic))
            {
                Logger.Instance.Info("DetectNetwork : detect state changed,try repair");
                return IcsAuto();
            }
            return true;
        }

        //连接断开处理
        private bool HandleDisconnect(Guid nwId)
        {
            Logger.Instance.Info("HandleDisconnect");
            // There are three cases. If the lost network is the current public one, a new public
            // connection is looked up and, if one is found, paired with the existing private one
            // in IcsLite. If it is the private one, the same pair is shared again. For any other
            // network, IcsAuto looks up both connections again. If no new public connection
            // exists, the old one is kept and nothing is repaired.
            if (IsNetwork(m_ncpPublic, nwId))
            {
                NetConnectionProperty newPublicCp = ConnectionManager.GetPublicConnection();
                if (newPublicCp == null)
                {
                    return true;
                }
                m_ncpPublic = newPublicCp;
                if (IsNeedRepair(m_ncpPublic, m_ncpPrivate))
                {
                    return IcsLite(m_ncpPublic, m_ncpPrivate);
                }
            }
            else if (IsNetwork(m_ncpPrivate, nwId))
            {
                if (IsNeedRepair(m_ncpPublic, m_ncpPrivate))
                {
                    return IcsLite(m_ncpPublic, m_ncpPrivate);
                }
            }
            else
            {
                if (IsNeedRepair(m_ncpPublic, m_ncpPrivate))
                {
                    return IcsAuto();
                }
            }
            return true;
        }

        //连接建立处理
        private bool HandleConnected(Guid nwId)
        {
            Logger.Instance.Info("HandleConnected");
            // A new or reconnected network triggers a rebuild from scratch only when the current
            // pair fails IsNeedRepair.
            if (IsNeedRepair(m_ncpPublic, m_ncpPrivate))
            {
                return IcsAuto();
            }
            return true;
        }

        //连接到互联网
        private bool HandleConnectedToInternet(Guid nwId)
        {
            Logger.Instance.Info("HandleConnectedToInternet");
            // Also rebuilds when the stored public connection has no internet access, so IcsAuto
            // looks up the pair again after any network reaches the internet.
            if (IsNeedRepair(m_ncpPublic, m_ncpPrivate) || 
                (m_ncpPublic != null && !m_ncpPublic.IsConnectedToInternet()))
            {
                return IcsAuto();
            }
            return true;
        }

        //新增网络连接
        private bool HandleNetworkAdded(Guid nwId)
        {
            Logger.Instance.Info("HandleNetworkAdded");
            // An added network is handled exactly like a connection.
            return HandleConnected(nwId);
        }

        //删除网络连接
        private bool HandleNetworkDeleted(Guid nwId)
        {
            Logger.Instance.Info("HandleNetworkDeleted");
            // A deleted network is handled exactly like a disconnect, including the lookup of a
            // new public connection.
            return HandleDisconnect(nwId);
        }

        private bool HandlePropertyChangeConnection(Guid nwId)
        {
            Logger.Instance.Info("HandlePropertyChangeConnection");
            // Works like HandleDisconnect, but with no separate private case: a change on any
            // network other than the public one goes through IcsAuto.
            if (IsNetwork(m_ncpPublic, nwId))
            {
                NetConnectionProperty newPublicCp = ConnectionManager.GetPublicConnection();
                if (newPublicCp == null)
                {
                    return true;
                }
                m_ncpPublic = newPublicCp;
                if (IsNeedRepair(m_ncpPublic, m_ncpPrivate))
                {
                    return IcsLite(m_ncpPublic, m_ncpPrivate);
                }
            }
            else
            {
                if (IsNeedRepair(m_ncpPublic, m_ncpPrivate))
                {
                    return IcsAuto();
                }
            }
            return true;
        }

        //从头开始执行共享流程
        private bool IcsAuto()
        {
            //重新获取分享的网络连接对象
            ConnectionManager.GetIcsConnections(ref m_ncpPublic, ref m_ncpPrivate);
                       
            //检查是否需要Repired 否则直接返回成功的连接对象
            if (!IsNeedRepair(m_ncpPublic, m_ncpPrivate))
            {
                return true;
            }

            // The lookup has just replaced both fields, so IcsLite works on the fresh pair. A null
            // side makes IsNeedRepair return true and IcsLite then fails at once with
            // ICS_OPEN_FAILED.
            return IcsLite(m_ncpPublic, m_ncpPrivate);
        }

        //检查指定的IP是否指定给传入的网络面
        private bool IsIpAddr(NetworkInterface nwFace, IPAddress ip)
        {
            // A null interface counts as not holding the address. GetAvailableAdapters leaves the
            // interface null when no NetworkInterface matched.
            if (null == nwFace)
            {
                return false;
            }
            return VirtualWiFi.GetRalteroIpSuccessByHlpEx(nwFace, ip.ToString());
        }

        //判断当前连接的Hotspot是否改变
        private bool IsHotSpotChanged()
        {
            // Compares the SSID reported by WlanController with the one stored in
            // ServiceUtil.HostedInfo; any difference, including null on one side only, counts as
            // changed.
            string connectedSSID = SolreTix.WlanController.Instance().QueryProperty().SSID;
            if (connectedSSID != ServiceUtil.HostedInfo.Ssid)
            {
                Logger.Instance.Info("CURRENT SSID: " + connectedSSID  + "<--> RALTERO SSID: " + ServiceUtil.HostedInfo.Ssid);
                return true;
            }
            return false;
        }

        //依据IP地址分配和共享情况 检测是否需要状态修复
        private bool IsNeedRepair(NetConnectionProperty ncPublic, NetConnectionProperty ncPrivate)
        {
            // The order of the checks matters. The null check comes first. Then a changed hotspot
            // returns false and skips every later check. Then come the private sharing flag, type
            // and address, and last the public sharing flag and type. Any exception also yields
            // false, so a COM state that cannot be read never triggers a repair.
            try
            {

                if (null == ncPublic || null == ncPrivate)
                {
                    Logger.Instance.Warn("NO PUBLIC/PRIVATE");
                    return true;
                }

                //检查热点状态
                if (IsHotSpotChanged())
                {
                    // False here means that callers leave sharing alone for as long as the SSID
                    // differs.
                    Logger.Instance.Warn("HOTSPOT OCCUPIED");
                    return false;
                }

                //检查是否分享被禁止
                if (!ncPrivate.adapter.iConfig.SharingEnabled)
                {
                    Logger.Instance.Warn("PRIVATED SHARING DISABLED");
                    return true;
                }

                //检查分享的类型
                if (ncPrivate.adapter.iConfig.SharingConnectionType != tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PRIVATE)
                {
                    Logger.Instance.Warn("PRIVATE SharingConnectionType  is not PRIVATE");
                    return true;
                }

                //检查私有网络IP是否改变
                if (!IsIpAddr(ncPrivate.adapter.nwInterface, IPAddress.Parse(PRIVATE_IP_ADDRESS)))
                {
                    Logger.Instance.Warn("PRIVATED IP CHANGED");
                    return true;
                }

                //检查指定的网络连接是否已经分享
                if (!ncPublic.adapter.iConfig.SharingEnabled)
                {
                    Logger.Instance.Warn("PUBLIC SHARING DISABLED");
                    return true;
                }

                //检查分享的类型
                if (ncPublic.adapter.iConfig.SharingConnectionType != tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC)
                {
                    Logger.Instance.Warn("PUBLIC SharingConnectionType  is not PUBLIC");
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("IsNeedRepair Error: " + ex.Message);
                return false;
            }
        }

        //依据IP地址分配和共享情况 检测是否需要状态修复
        private bool IsNeedRepairAgain(NetConnectionProperty ncPublic, NetConnectionProperty ncPrivate)
        {
            if (IsNeedRepair(ncPublic, ncPrivate))
            {
                return true;
            }


            // Used only by OpenIcsSync. Reaching this point means IsNeedRepair returned false,
            // which it never does for a null side, so both connections are non-null here.
            try
            {
                //公用连接可用，私有网络面不可用, 可能是ip冲突导致，需要修复
                if (ncPublic.iNetConn.IsConnected &&
                    !ncPrivate.iNetConn.IsConnected)
                {
                    Logger.Instance.Warn("PRIVATED SHARING IS NOT CONNECTED");
                    return true;
                }
                return false;
            }
            catch(Exception ex)
            {
                Logger.Instance.Error("IsNeedRepairAgain Error: " + ex.Message);
                return false;
            }
        }
         
        //开启公用和私有的ICS
        private bool IcsConnections(NetConnectionProperty ncPublic, NetConnectionProperty ncPrivate)
        {
            // Rebuilds sharing from a clean slate in a fixed order: disable sharing on all listed
            // adapters, wait 3 s, enable private then public, pass DNS servers to DhcpService,
            // wait 1 s, then make sure the private interface holds the fixed address. Returns
            // false at the first step that fails; exceptions go up to IcsLite.
            Logger.Instance.Info("TRY REPAIR");
            //先关闭当前存在的网络共享
            IcsManager.Instance.DisableAllSharing();
            Thread.Sleep(3000);
            //配置私有网络连接接口
            bool bPrivated = IcsManager.Instance.EnablePrivateSharing(ncPrivate.adapter);
            if (!bPrivated)
            {
                Logger.Instance.Warn("ENABLE PRIVATE SHARING FAILED");
                return false;
            }
            //配置公用网络连接接口
            bool bPublic = IcsManager.Instance.EnablePublicSharing(ncPublic.adapter);
            if (!bPublic)
            {
                Logger.Instance.Warn("ENABLE PUBLIC SHARING FAILED");
                return false;
            }
            //无论怎样 设置DHCP支持
            DhcpConfig config = new DhcpConfig();
            // Only the DNS server list is filled, copied from the public adapter's current IP
            // properties.
            config.dnsServer.AddRange(ncPublic.adapter.nwInterface.GetIPProperties().DnsAddresses.ToList());
            DhcpService.ChangeConfig(config);
            Thread.Sleep(1000);
            //修改hotspot 的Ip地址
            //判断windows 8 及以上共享是否成功开启修复该问题
            if (!IsIpAddr(ncPrivate.adapter.nwInterface, IPAddress.Parse(PRIVATE_IP_ADDRESS)))
            {
                Logger.Instance.Warn("NEED SET STATIC IP");
                bool bSetIp = VirtualWiFi.SetStaticIP(ncPrivate.adapter.nwInterface, PRIVATE_IP_ADDRESS);
                if (!bSetIp)
                {
                    Logger.Instance.Warn("SET STATIC IP FAILED");
                    return false;
                }
            }
            Logger.Instance.Info("REPAIR SUCCESS");
            return true;
        }

        private bool IsCanTry()
        {
            // Allows counts 0 to 3. Starting from zero, the fourth consecutive failure in IcsLite
            // raises the count to 4 and makes this false.
            return _icsTryCnt <= 3;
        }

        private void ClearTryCnt()
        {
            _icsTryCnt = 0;
        }

        private void IncrementTryCnt()
        {
            _icsTryCnt++;
        }

        //开启公用和私有的ICS Lite
        private bool IcsLite(NetConnectionProperty ncPublic, NetConnectionProperty ncPrivate)
        {
            bool bRepaired = false;
            if (null == ncPublic || null == ncPrivate)
            {
                Logger.Instance.Warn("IcsLite PUBLIC/PRIVATE IS NULL,ICS FAILED");
                IcsState = CmdClient.ICS_OPEN_FAILED;
                return false;
            }

            // Once the limit is reached, every later call fails at once until OpenIcsSync resets
            // the count.
            if (!IsCanTry())
            {
                Logger.Instance.Error("ics 连续失败超过3次,不再尝试");
                IcsState = CmdClient.ICS_OPEN_FAILED;
                return false;
            }

            try
            { 
                bRepaired = IcsConnections(ncPublic, ncPrivate);
            }
            catch (Exception ex)
            {
                bRepaired = false;
                Logger.Instance.Error(ex.ToString());
            }
            finally
            {//建立连接无论成功与否，确保私有IP地址为192.168.137.1   
                if (ncPrivate != null && !VirtualWiFi.GetRalteroIpSuccessByHlpEx(ncPrivate.adapter.nwInterface, PRIVATE_IP_ADDRESS))
                {
                    VirtualWiFi.SetStaticIP(ncPrivate.adapter.nwInterface, PRIVATE_IP_ADDRESS);
                }
            }
            if (!bRepaired)
            {
                IncrementTryCnt();

                // Trace: with the count at 3, a failure raises it to 4, IsCanTry turns false and
                // monitoring stops. Network-change events are then dropped until StartMointorSync
                // runs again.
                if (!IsCanTry())
                {
                    Logger.Instance.Error("ics 连续失败超过3次");
                    StopMonitorSync();                    
                }
                IcsState = CmdClient.ICS_OPEN_FAILED;
            }
            else
            {
                ClearTryCnt();
                IcsState = CmdClient.ICS_OPENED;
            }
            return bRepaired;
        }

        //开始网络事件监控
        protected void StartMointorSync()
        {
            // Starts only once, and only after a private connection has been found. OpenIcsSync
            // calls it on every outcome, so an open that failed but found a private connection
            // still watches for changes.
            if (!bMonitored && m_ncpPrivate != null)
            {
                //打开开关，开始监控
                bMonitored = true;
                NetworkMonitor.Instance.StartMonitor();
            }
        }

        /// <summary>
        /// Set only through StartHotSpot and StopHotSpot. CloseIcsSync reads it to choose between
        /// switching off sharing on all adapters and switching it off on the public adapter only.
        /// </summary>
        public bool IsHotSpotEnabled
        {
            get;
            private set;
        }

        public void StopHotSpot()
        {
            IsHotSpotEnabled = false;
        }

        public void StartHotSpot()
        {
            IsHotSpotEnabled = true;
        }

        //WLAN服务启动时启动网络监控，以便维护ICS状态，异步网络监控
        public void StartMointor()
        {
            // Queued like the other commands, so it is dropped unless OpenIcs has started the
            // worker. When it is handled, it still needs a private connection.
            Enqueue(new NetworkEventArgs(Guid.Empty, NetworkEvent.START_MONITOR));
        }

        //WLAN服务关闭的时候停止网络监控，同步描述
        protected void StopMonitorSync()
        {
            // Only the first call after monitoring started reaches NetworkMonitor.StopMonitor;
            // later calls do nothing.
            if (bMonitored)
            {
                bMonitored = false;

                //停止网络变化监控
                NetworkMonitor.Instance.StopMonitor();   
            }
        }

        //WLAN服务关闭的时候停止网络监控，异步描述
        public void StopMonitor()
        {
            Logger.Instance.Error("StopMonitor: ");
            // Pending events are discarded first, so notifications already queued are not handled
            // before the stop.
            ClearQueue();
            Enqueue(new NetworkEventArgs(Guid.Empty, NetworkEvent.STOP_MONITOR));
        }

        //打开网络共享
        private bool OpenIcsSync()
        {
            //默认失败
            bool bOpen = false;
            Logger.Instance.Info("TRY OPEN ICS");

            // A pair that already works is reported as opened without touching the services or the
            // retry count.
            if (!IsNeedRepair(m_ncpPublic, m_ncpPrivate))
            {
                Logger.Instance.Info("OpenIcsSync: ICS already open successed.");
                IcsState = CmdClient.ICS_OPENED;

                // 对于软AP已经开启的情况允许客户端检测到服务在线再开启该状态，保持后续监控
                StartMointorSync();
                return true;
            }

            //开始重新Open，情况下尝试计数 
            ClearTryCnt();            
            // Resetting the count gives each explicit open a fresh set of attempts, even after
            // repeated failures stopped monitoring.
            IcsState = CmdClient.ICS_OPENING;            

            // If the helper services cannot be prepared, the method returns before the connection
            // lookup and before StartMointorSync.
            if (!DiagnosticTool.InitializeIcsEnvLite())
            {
                IcsState = CmdClient.ICS_OPEN_FAILED;
                Logger.Instance.Error("OpenIcsSync()，initialize ics related services failed");
                return false;
            }

            try
            {
                //初始化分享的接口
                ConnectionManager.GetIcsConnections(ref m_ncpPublic, ref m_ncpPrivate);
                Logger.Instance.Info(CurrentConnectionStatus("PUBLIC", m_ncpPublic));
                Logger.Instance.Info(CurrentConnectionStatus("PRIVATE", m_ncpPrivate));

                //检验网络状态是否正常，需修复
                if (!IsNeedRepairAgain(m_ncpPublic, m_ncpPrivate))
                {
                    bOpen = true;
                }
                //共享网络连接
                else if (IcsLite(m_ncpPublic, m_ncpPrivate))
                {
                    // After IcsLite succeeds, the method waits 7 s and checks again with
                    // IsNeedRepair. Sharing that fails that check is reported as failed even
                    // though IcsLite returned true.
                    Thread.Sleep(7000);
                    //检测共享是否正常运行
                    if (IsNeedRepair(m_ncpPublic, m_ncpPrivate))
                    {
                        bOpen = false;
                    }
                    else
                    {
                        //开始监控网络变化
                        bOpen = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("OpenIcs error: " + ex.ToString());
            }
            finally
            {
                // Runs on every outcome, including exceptions; it has an effect only once a
                // private connection is known.
                StartMointorSync();
            }

            // An exception leaves bOpen false, so it is reported as ICS_OPEN_FAILED.
            if (bOpen)
            {
                Logger.Instance.Info("OPEN ICS SUCCEED");
                IcsState = CmdClient.ICS_OPENED;
            }
            else
            {
                Logger.Instance.Info("OPEN ICS FAILED");
                IcsState = CmdClient.ICS_OPEN_FAILED;
            }
            return bOpen;
        }

        public int OpenIcs()
        {
            // Starts the dispatcher on first use. IsBusy is already true when RunWorkerAsync
            // returns, so the Enqueue below is accepted. The call returns ICS_OPENING at once, and
            // the result is read later through QueryIcsStatus.
            if (!messageDispatchThread.IsBusy)
            {
                Logger.Instance.Error("solritor networkmonitor start");
                this.messageDispatchThread.RunWorkerAsync();
            }
 
            //清除队列数据
            ClearQueue();
            Enqueue(new NetworkEventArgs(Guid.Empty, NetworkEvent.OPEN_ICS));
            IcsState =  CmdClient.ICS_OPENING;
          
            return CmdClient.ICS_OPENING;
        }

        //关闭网络共享
        private void CloseIcsSync()
        {
            // With the hotspot flag set, sharing is switched off on every listed adapter that has
            // it on; otherwise it is switched off only on the stored public adapter.
            IcsState = CmdClient.ICS_CLOSING;
            Logger.Instance.Info("TRY CLOSE ICS");
            //一定要先停止网络监控，防止触发重新ICS
            try
            {
                StopMonitorSync();
                if(IsHotSpotEnabled)
                {
                    IcsManager.Instance.DisableAllSharing();
                }
                else if (m_ncpPublic != null)
                {
                    IcsManager.Instance.DisableSharing(m_ncpPublic.adapter);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("CloseIcs error: " + ex.ToString());
            }
            finally
            {                
                // Whatever happened above, the private interface gets the fixed address again.
                // Close then resets both fields, sets ICS_CLOSED and releases the collector and
                // the manager.
                if (m_ncpPrivate != null && !VirtualWiFi.SetStaticIP(m_ncpPrivate.adapter.nwInterface, PRIVATE_IP_ADDRESS))
                {
                    Logger.Instance.Warn("CloseIcsSync() SetPrivateStaticIp SET STATIC IP FAILED");
                }                
                Close();
            }
        }

        //关闭网络共享
        public int CloseIcs()
        {
            // Reports ICS_CLOSING until the worker has handled the close. The dispatcher loop
            // keeps running afterwards.
            Logger.Instance.Debug("***** Close ics");
            ClearQueue();
            Enqueue(new NetworkEventArgs(Guid.Empty, NetworkEvent.CLOSE_ICS));
            IcsState = CmdClient.ICS_CLOSING;            
            return CmdClient.ICS_CLOSING;
        } 

        //查询当前公用网络接口
        public System.Net.NetworkInformation.NetworkInterface GetPublicNetwork()
        {
            // Returns null both when no public connection is known and when its adapter had no
            // matching NetworkInterface.
            if (m_ncpPublic != null)
                return m_ncpPublic.adapter.nwInterface;
            return null;
        }

        //查询当前网络的共享状态
        public int QueryIcsStatus()
        {
            int ret = CmdClient.ICS_OPEN_FAILED;

            try
            {
                // The first match wins. CLOSING with monitoring off reads as CLOSED, and any other
                // transitional or CLOSED state is returned as stored. Next the ICS and DHCP
                // services must be running, then each connection's presence is checked. With both
                // connections present, the public link and both sharing flags decide. Example:
                // both known, public connected, public sharing on, private sharing off gives
                // ICS_CLOSED.
                if (IcsState == CmdClient.ICS_CLOSING && !bMonitored)
                {
                    //已经明确关闭过
                    ret = CmdClient.ICS_CLOSED;
                    Logger.Instance.Debug("IcsState == CmdClient.ICS_CLOSING && !bMonitored");
                }
                else if ((IcsState == CmdClient.ICS_CLOSING) || (IcsState == CmdClient.ICS_OPENING) ||
                    (IcsState == CmdClient.ICS_CLOSED))
                {
                    ret = IcsState;
                }
                else if (!IcsService.IsRunning())
                {
                    ret = CmdClient.ICS_OPEN_FAILED;
                }
                else if (!DhcpService.IsRunning())
                {
                    ret = CmdClient.ICS_OPEN_FAILED;
                }
                //无网络连接
                else if (m_ncpPublic == null && m_ncpPrivate == null)
                {
                    ret = CmdClient.ICS_NO_INTERNET;
                }
                //无公共网络连接
                else if (m_ncpPublic == null && m_ncpPrivate != null)
                {
                    ret = CmdClient.ICS_NOT_SHARING;
                }
                //不是本软件开启的ICS
                else if (m_ncpPublic != null && m_ncpPrivate == null)
                {
                    ret = CmdClient.ICS_NO_INTERNET;
                }
                //可以判断为ICS已经开启
                else if (m_ncpPublic != null && m_ncpPrivate != null)
                {
                    //有网络连接，但无法访问互联网
                    if (!m_ncpPublic.iNetConn.IsConnected)
                    {
                        ret = CmdClient.ICS_OCCUPIED;
                    }
                    //共享禁用
                    else if (!m_ncpPublic.adapter.iConfig.SharingEnabled)
                    {
                        ret = CmdClient.ICS_CLOSED;
                    }
                    //私有共享禁用
                    else if (!m_ncpPrivate.adapter.iConfig.SharingEnabled)
                    {
                        ret = CmdClient.ICS_CLOSED;
                        Logger.Instance.Error("PRIVATE SHARE DISABLED/ADAPTER CHANGED");
                    }
                    else { ret = CmdClient.ICS_OPENED; }
                }

                // Every query queues a DETECT whatever its result, so a caller that polls this
                // method also drives DetectNetwork. The DETECT is skipped if an exception occurred
                // earlier.
                Enqueue(new NetworkEventArgs(Guid.Empty, NetworkEvent.DETECT));
            }
            catch (Exception ex)
            {
                ret = CmdClient.ICS_OPEN_FAILED;
                Logger.Instance.Error("QueryIcsStatus() error: " + ex.ToString());
            }
            // Transitional results are logged together with the stored state.
            if (ret == CmdClient.ICS_OPENING || ret == CmdClient.ICS_CLOSING)
            {
                Logger.Instance.Info("QueryIcsStatus() IcsState: " + IcsState);
            }
            return ret;
        }

        private bool IsClientRunning()
        {
            // True when at least one process with this name exists; the dispatcher uses it to
            // decide whether to keep running.
            string name = "Raltero";
            System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(name); 
            if (processes.Length < 1)
            {
                return false;
            }
            return true;
        }

        //私有线程 处理网络事件以避免嵌套调用 并同步处理统一线程中处理
        private void MessageDispatcher(object sender, DoWorkEventArgs e)
        {       
            // Each pass waits up to 300 ms and then handles at most one queued event, so a backlog
            // drains one event per pass.
            NetworkEventArgs nextEvent;
            int emptyCount = 0;
            while (true)
            {
                try
                {
                    //Wait for events
                    //400 ms 网络瞬间断开恢复正常时候会频繁触发多次事件，
                    //30s 监测客户端存活导致监控中断，不能更新公网状态，导致客户端无法访问外网。
                    //waiting for 300ms，30s as close
                    if (!this.eventNotifier.WaitOne(300))
                    {
                        emptyCount++;
                        // After 1001 timed-out waits in a row, at least about 300 s with no
                        // signal, the client check runs. A signal in between resets the count.
                        if (emptyCount > 1000)
                        {
                            Logger.Instance.Error("client detect timeout");
                            
                            // While the client process exists the count starts over, so the check
                            // repeats about every 300 s.
                            if (IsClientRunning())
                            {
                                emptyCount = 0;
                                continue;
                            }

                            // The client is gone, so sharing is closed here and the loop exits.
                            CloseIcsSync();
                            Logger.Instance.Error("client abnormal exit");
                            break;
                        }                        
                    } 
                    else
                    {
                        emptyCount = 0;
                    }

                    //Dequeue
                    if (Dequeue(out nextEvent))
                    {
                        //Dispatch
                        bEventRunning = true;
                        NetworkEventSync(null, new DoWorkEventArgs(nextEvent));
                        bEventRunning = false;
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and the loop goes on, so only the client check can end it.
                    Logger.Instance.Info("client monitor abnormal: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Polls bEventRunning every 100 ms, seconds × 10 times; for example, 5 gives 50 polls,
        /// about 5 s. Only the event being handled counts, not events still queued.
        /// </summary>
        public bool WaitEventDone(int seconds)
        {
            for (int i = 0; i < seconds * 10; i++)
            {
                if (!bEventRunning)
                {
                    return true;
                }
                Thread.Sleep(100);
            }

            return false;
        }
        
    }
}
