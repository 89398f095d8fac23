/*
 * Keeps Internet Connection Sharing between a public and a private connection working, and mends
 * it when the system's network state changes. A network monitor reports events to
 * NetworkEventHandler, which runs a public or private repair. Each repair takes exeLock, refreshes
 * the adapters and connections, picks the public and private connections, hands them to the
 * monitor, and runs Repair only when IsNeedRepair finds the setup broken. After each handled
 * event, Notifer is signalled for any waiting loop. OpenIcs and CloseIcs take the same lock, so
 * repairs, opening and closing never overlap.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using NETCONLib;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace SolriTor
{
    /// <summary>
    /// Only PRIVATE_CONNECTION leads to the private repair; PUBLIC_CONNECTION and ALL both take the
    /// public path.
    /// </summary>
    public enum NetworkEventHandlerCode
    {
        PUBLIC_CONNECTION,
        PRIVATE_CONNECTION,
        ALL
    }

    public class NetworkEventManager
    {
        
        
        /// <summary>
        /// These are the arguments passed to CoInitializeSecurity: default authentication level,
        /// impersonation level, and no extra capabilities.
        /// </summary>
        public const int RPC_C_AUTHN_LEVEL_DEFAULT = 0;
        public const int RPC_C_IMP_LEVEL_IMPERSONATE = 3;
        public const int EOAC_NONE = 0;
        /// <summary>
        /// The call returns an HRESULT, zero on success. COM process security can only be set once
        /// per process.
        /// </summary>
        [DllImport("ole32.dll")]
        public static extern int CoInitializeSecurity(
        IntPtr securityDescriptor,
        int cAuth,
        IntPtr asAuthSvc,
        IntPtr reserved,
        uint AuthLevel,
        uint ImpLevel,
        IntPtr pAuthList,
        uint Capabilities,
        IntPtr reserved3
    );

        /// <summary>
        /// The private adapter must carry this address. IsNeedRepair checks for it, and Repair
        /// assigns it as a static IP.
        /// </summary>
        static readonly string PRIVATE_IP_ADDRESS = "192.168.137.1";

        private NetworkMonitor m_nwMonitor;

        private NetConnectionProperty m_ncpPublic;
        private NetConnectionProperty m_ncpPrivate;

        private NetConnectionProperty m_old_ncpPublic; //用于记录上一时刻的当前网络

        private List<NetworkAdapter> m_adapters = null;
        private List<NetConnectionProperty> m_ncProps = null;

        /// <summary>
        /// Starts unsignalled. Because it is an AutoResetEvent, each Set releases at most one
        /// waiter and then resets itself.
        /// </summary>
        private AutoResetEvent m_NetworkEvent;
        public AutoResetEvent Notifer
        {
            get { return m_NetworkEvent; }
        }

        /// <summary>
        /// C# lock is reentrant on the same thread, so OpenIcs can hold this lock and still call
        /// RepairPublic, which takes it again.
        /// </summary>
        private object exeLock = new object();

        /// <summary>
        /// 构造函数
        /// </summary>
        private NetworkEventManager()
        {
            // cAuth of -1 lets COM choose the authentication services. This runs once, when the
            // singleton is created, and a failure is only logged while construction continues.
            int hr = CoInitializeSecurity(IntPtr.Zero, -1, IntPtr.Zero, IntPtr.Zero, RPC_C_AUTHN_LEVEL_DEFAULT, RPC_C_IMP_LEVEL_IMPERSONATE, IntPtr.Zero, EOAC_NONE, IntPtr.Zero);
            if (hr != 0)
            {
                Logger.Instance.Error("CoInitializeSecurity failed : " + string.Format("0x{0:x}", hr));
            }


            m_nwMonitor = new NetworkMonitor(new NetworkMonitor.NetworkEventHandler(NetworkEventHandler));
            m_NetworkEvent = new AutoResetEvent(false);
        }
        private static NetworkEventManager m_Instance = new NetworkEventManager();
        public static NetworkEventManager Instance
        {
            get
            {
                return m_Instance;
            }
        }

        /// <summary>
        /// Set is called after the repair returns, whatever its result. By then the lock is
        /// released, so a waiter sees the already updated connections.
        /// </summary>
        private void NetworkEventHandler(NetworkEventHandlerCode code)
        {
            if (code == NetworkEventHandlerCode.PRIVATE_CONNECTION)
            {
                RepairPrivate();
            }
            else
            {
                RepairPublic();
            }

            m_NetworkEvent.Set();
        }

        /// <summary>
        /// A null id gives null. A malformed id is logged, and the lookup still runs with a default
        /// Guid rather than failing.
        /// </summary>
        private NetConnectionProperty GetConnection(List<NetConnectionProperty> ncProps, string adapter_id)
        {
            if (adapter_id != null)
            {
                Guid guid = new Guid();

                try
                {
                    guid = new Guid(adapter_id);
                }
                catch
                {
                    Logger.Instance.Error("illegal adapter id:" + adapter_id);
                }

                return ConnectionManager.GetConnection(ncProps, guid);
            }
            return null;
        }

        private void RefreshAdapters()
        {
            this.m_adapters = IcsManager.Instance.GetAvailableAdapters();
        }

        /// <summary>
        /// Call this before GetPublicConnection or GetPrivateConnection, since both read m_ncProps.
        /// It rebuilds the adapter list and its matches on every call.
        /// </summary>
        public void RefreshConnections()
        {
            //获取所有可能的适配器
            RefreshAdapters();
            //采集系统中的所有网络连接
            List<NETWORKLIST.INetworkConnection> nwConnections = NetworkListCollector.GetNetworkConnections();
            //与系统的适配器相匹配
            m_ncProps = ConnectionManager.GetConnections(m_adapters, nwConnections);
            foreach (NetConnectionProperty ncProp in m_ncProps)
            {
                Logger.Instance.Info(ncProp.adapter.nwInterface.Name + ":" + ncProp.iNetwork.GetName());
            }
        }

        public NetConnectionProperty GetPublicConnection()
        {
            return m_ncpPublic;
        }

        /// <summary>
        /// With an id, the public connection is looked up directly. Without one, ConnectionManager
        /// picks a connected public connection from the list. The result is stored in m_ncpPublic
        /// and may be null.
        /// </summary>
        public NetConnectionProperty GetPublicConnection(string adapter_id)
        {
            this.m_old_ncpPublic = this.m_ncpPublic;

            if (adapter_id != null)
            {
                m_ncpPublic = GetConnection(this.m_ncProps, adapter_id);
            }
            else
            {
                m_ncpPublic = ConnectionManager.GetPublicConnectedConnection(this.m_ncProps);
            }
            if (m_ncpPublic != null)
            {
                Logger.Instance.Info("Get Public: " + m_ncpPublic.adapter.nwInterface.Name + ":" + m_ncpPublic.iNetwork.GetName());
            }
            return m_ncpPublic;
        }

        /// <summary>
        /// A null id clears the private side instead of searching, so the private connection must
        /// always be named explicitly.
        /// </summary>
        public NetConnectionProperty GetPrivateConnection(string adapter_id)
        {
            if (adapter_id != null)
            {
                m_ncpPrivate = GetConnection(this.m_ncProps, adapter_id);
            }
            else
            {
                m_ncpPrivate = null;
            }
            if (m_ncpPrivate != null)
            {
                Logger.Instance.Info("Get Private: " + m_ncpPrivate.adapter.nwInterface.Name + ":" + m_ncpPrivate.iNetwork.GetName());
            }
            return m_ncpPrivate;
        }
        /// <summary>
        /// The monitor then watches these two connections. The public adapter's name and id are
        /// published to HostedInfo, and both are cleared when there is no public adapter.
        /// </summary>
        private void SetMonitorParameters(NetConnectionProperty ncpPublic, NetConnectionProperty ncpPrivate)
        {
            m_ncpPublic = ncpPublic;
            m_ncpPrivate = ncpPrivate;

            m_nwMonitor.SetPublicConnection(ncpPublic);
            m_nwMonitor.SetPrivateConnection(ncpPrivate);

            if (ncpPublic != null && ncpPublic.adapter.nwInterface != null)
            {
                ServiceUtil.HostedInfo.PubNet = ncpPublic.adapter.nwInterface.Name;
                ServiceUtil.HostedInfo.public_sharing_id = ncpPublic.adapter.nwInterface.Id;
            }
            else
            {
                ServiceUtil.HostedInfo.PubNet = "";
                ServiceUtil.HostedInfo.public_sharing_id = null;
            }
        }
      

        /// <summary>
        /// The order matters: connections are refreshed first, each side is then chosen from that
        /// fresh list, and only then are the results passed to the monitor.
        /// </summary>
        private void RefreshMonitorParameters(string public_id, string private_id)
        {
            RefreshConnections();
            GetPublicConnection(public_id);
            GetPrivateConnection(private_id);
            SetMonitorParameters( m_ncpPublic,m_ncpPrivate);
        }
        /// <summary>
        /// 测试适配器的IP地址是否正确
        /// </summary>
        /// <param name="nwFace">适配器</param>
        /// <param name="ip"> 正确的IP地址</param>
        /// <returns></returns>
        private bool IsIpAddr(NetworkInterface nwFace, IPAddress ip)
        {
            // A missing interface counts as not having the address. Otherwise each unicast address
            // is compared exactly with the expected one.
            if (nwFace == null)
            {
                return false;
            }

            UnicastIPAddressInformationCollection uniCast = nwFace.GetIPProperties().UnicastAddresses;
            foreach (UnicastIPAddressInformation uni in uniCast)
            {
                if (uni.Address.Equals(ip))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false when either side is missing, because there is no pair to repair. Checks
        /// run private first, then public, and the first failure is logged and returns true.
        /// </summary>
        private bool IsNeedRepair()
        {
            if (m_ncpPublic == null || m_ncpPrivate == null)
            {
                return false;
            }

            if (!m_ncpPrivate.adapter.iConfig.SharingEnabled)
            {
                Logger.Instance.Warn("PRIVATED SHARING DISABLED");
                return true;
            }

            if (m_ncpPrivate.adapter.iConfig.SharingConnectionType != tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PRIVATE)
            {
                Logger.Instance.Warn("PRIVATE SharingConnectionType  is not PRIVATE");
                return true;
            }
            if (!IsIpAddr(m_ncpPrivate.adapter.nwInterface,IPAddress.Parse( PRIVATE_IP_ADDRESS)))
            {
                Logger.Instance.Warn("PRIVATED IP CHANGED");
                return true;
            }
            if (!m_ncpPublic.adapter.iConfig.SharingEnabled)
            {
                Logger.Instance.Warn("PUBLIC SHARING DISABLED");
                return true;
            }
            if (m_ncpPublic.adapter.iConfig.SharingConnectionType != tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC)
            {
                Logger.Instance.Warn("PUBLIC SharingConnectionType  is not PUBLIC");
                return true;
            }
            // Only flagged while the public side is connected. Example: public connected and
            // private disconnected gives true, but both disconnected passes as no repair needed.
            if (m_ncpPublic.iNetConn.IsConnected == true && m_ncpPrivate.iNetConn.IsConnected != true)
            {
                Logger.Instance.Warn("PRIVATED SHARING IS NOT CONNECTED");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only when a repair was needed and Repair succeeded. An intact setup gives
        /// false here, unlike RepairPublic.
        /// </summary>
        private bool RepairPrivate()
        {
            lock (exeLock)
            {
                Logger.Instance.Warn("TRY REPAIR PRIVATE");
                RefreshMonitorParameters(null, ServiceUtil.HostedInfo.hot_spot_id);
                return (IsNeedRepair() == true ? Repair() : false);
            }
        }

        private bool RepairPublic()
        {
            lock (exeLock)
            {
                Logger.Instance.Warn("TRY REPAIR PUBLIC");
                // Public repair also passes a null public id, so the public side is chosen again
                // from current connections on every event. With both sides found and nothing to
                // repair, the setup already works.
                RefreshMonitorParameters(null, ServiceUtil.HostedInfo.hot_spot_id);
                return (IsNeedRepair() == true ? Repair() : (m_ncpPublic != null && m_ncpPrivate != null));
            }
        }

      
        /// <summary>
        /// Steps run in order: disable sharing on all known adapters, enable private sharing,
        /// enable public sharing, start DHCP with a new default config, then set the private static
        /// IP. The first failing step returns false, and the later steps do not run.
        /// </summary>
        private bool Repair()
        {
            Logger.Instance.Warn("TRY REPAIR");

            if (m_ncpPublic == null || m_ncpPrivate == null)
            {
                return false;
            }

            DhcpConfig config = new DhcpConfig();

            IcsManager.Instance.DisableSharing(this.m_adapters);

            if (m_ncpPrivate != null)
            {
                if (!IcsManager.Instance.EnablePrivateSharing(m_ncpPrivate.adapter))
                {
                    Logger.Instance.Warn("ENABLE PRIVATE SHARING FAILED");
                    return false;
                }
            }

            if (m_ncpPublic != null)
            {
                if (!IcsManager.Instance.EnablePublicSharing(m_ncpPublic.adapter))
                {
                    Logger.Instance.Warn("ENABLE PUBLIC SHARING FAILED");
                    return false;
                }
            }

            if (!DhcpService.StartService(config))
            {
                Logger.Instance.Warn("DHCP SERVICE START WITH CONFIG FAILED");
                return false;
            }

            if (m_ncpPrivate != null)
            {
                // This gives the private adapter the address IsNeedRepair expects, so the next
                // check finds it in place.
                if (!VirtualWiFi.SetStaticIP(m_ncpPrivate.adapter.nwInterface, PRIVATE_IP_ADDRESS, true))
                {
                    Logger.Instance.Warn("SET STATIC IP FAILED");
                    return false;
                }
            }

            Logger.Instance.Warn("REPAIR SUCCESS");
            return true;

        }

        /// <summary>
        /// 开启系统网络事件响应
        /// </summary>
        public void StartMointor()
        {
            m_nwMonitor.StartMonitor();
        }

        /// <summary>
        /// 关闭系统网络事件响应
        /// </summary>
        public void StopMonitor()
        {
            m_nwMonitor.StopMonitor();
        }

        /// <summary>
        /// Returns false when RepairPublic fails. That happens when either side cannot be found or
        /// a repair step fails.
        /// </summary>
        public bool OpenIcs()
        {

            lock (exeLock)
            {
                Logger.Instance.Info("TRY OPEN ICS");

                {
                    // RepairPublic returns true for an already working setup as well as for a
                    // successful repair.
                    if (RepairPublic())
                    {
                        // Both connections are non-null here, because RepairPublic returns true
                        // only through Repair or its both-sides-found check. If the public side is
                        // connected and the private side still is not, the result of one more
                        // repair is returned.
                        if (m_ncpPublic.iNetConn.IsConnected && !m_ncpPrivate.iNetConn.IsConnected)
                        {
                            Logger.Instance.Info("REPAIR ONCE AGAIN");
                            return RepairPublic();
                        }
                        else
                            return true;
                    }
                }

            }

            return false;
        }

        /// <summary>
        /// Turns sharing off on the adapters from the last refresh. It then clears both
        /// connections, the monitor's targets and the published public adapter info, and it always
        /// reports success.
        /// </summary>
        public bool CloseIcs()
        {
            lock (exeLock)
            {
                IcsManager.Instance.DisableSharing(this.m_adapters);
                SetMonitorParameters(null, null);
            }
            return true;
        }
    }
}
