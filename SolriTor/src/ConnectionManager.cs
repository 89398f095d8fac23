using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using NETCONLib;
using NETWORKLIST;


namespace SolriTor
{
    /// <summary>
    /// Get the network connection currently in use and corresponding network adapter.
    /// Where a set of network connections are determined together by hardware configurations and network operating system.
    /// </summary>
    /// 
    public class ConnectionManager
    {
        // network connection list, and corresponding Network Adapters
        private static List<NetConnectionProperty> _connsList = new List<NetConnectionProperty>();

        /// <summary>
        /// Get connection properties consisting of the network adapter, network and network connection.
        /// </summary>
        /// <param name="adapters">Network Adapter List</param>
        /// <param name="conns">Network connection list</param>
        /// <returns>Combination of network adapter and network connection corresponding</returns>
        private static List<NetConnectionProperty> GetConnections(List<NetworkAdapter> adapters,
                                                                    List<INetworkConnection> conns)
        {
            // Null input yields null rather than an empty list, so callers that store the result
            // must handle null; Refresh assigns it straight to _connsList.
            if (adapters == null || conns == null)
            {
                return null;
            }

            List<NetConnectionProperty> connProps = new List<NetConnectionProperty>();

            try
            {
                // find netcard by guid,and get connection properties
                NetworkAdapter adapter;
                NetConnectionProperty connProp;
                // Connections whose adapter id matches no available adapter are dropped, so the
                // result holds only adapter/connection pairs.
                foreach (INetworkConnection conn in conns)
                {
                    adapter = FindAdapter(adapters, conn.GetAdapterId());
                    if (adapter != null)
                    {
                        connProp = new NetConnectionProperty(adapter);
                        connProp.iNetConn = conn;
                        connProp.iNetwork = conn.GetNetwork();
                        connProps.Add(connProp);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("GetConnections(List<NetworkAdapter>,List<INetworkConnection>): " + ex.ToString());
                // Any failure part-way empties the whole list instead of returning a partial set,
                // so selection never works from a half-built snapshot.
                connProps.Clear();
            }

            connProps.TrimExcess();

            return connProps;
        }

        /// <summary>
        /// This is a very important method, through which we can get the Public network adapter in use.
        /// 
        /// note, that in this implementation, we do not care about the names of the network cards (such as "WLAN", "LAN"),
        /// because, these names are linguistically relevant, they vary from system to system.
        /// Another way to match the network adapter in Windows Network Connections is to use GUID, which is also the 
        /// basis of this implementation.
        /// 
        /// note_1, some system processes may affect the Debug results (such as taskmgr.exe), this phenomenon can be observed 
        /// on WindowsXP SP2. After those system processes, the network adapter in use (such as the naming of the network adapter
        /// that has established network connections, extremely like  Realtek PCIe FE Family Controller) will not be affected, 
        /// at the same time, names of network adapters that do not have network connections (such as Microsoft Virtual WiFi 
        /// Miniport Adapter) will be changed into Microsoft Wi-Fi Direct Virtual Adapter. White, this is another case, the network 
        /// connections are not affected.
        /// </summary>
        public static NetConnectionProperty GetPublicConnection()
        {
            // Rebuilds _connsList first, so the selection below always works on the current
            // adapter and connection state.
            Refresh();

            // The virtual Wi-Fi adapter is excluded here, so it can never be chosen as the
            // upstream connection.
            List<Guid> ids = GetPublicIcsAdapterIds();
            ConnectionSelector selector =
                                new ConnectionSelector(_connsList, ids);

            return selector.GetPublicConnectedConnection();
        }

        /// <summary>
        /// Gets a set of network connections, including both the public and private network connection, the input parameters must be pre-defined.
        /// </summary>
        public static void GetIcsConnections(ref NetConnectionProperty ncPub,
                                             ref NetConnectionProperty ncPri)
        {
            ncPub = GetPublicConnection();
            // The private side is always the virtual Wi-Fi adapter; ncPri is null when that
            // adapter has no entry in the refreshed list.
            Guid id = NetworkDeviceTool.GetVirtualWifiAdapterId();
            ncPri = GetConnection(id);
        }

        public static void RefreshIcsConnections(ref NetConnectionProperty ncPub,
                                                 ref NetConnectionProperty ncPri)
        {
            // Refreshes only when at least one side is held, so two nulls cost no adapter
            // enumeration.
            if (ncPub != null || ncPri != null)
            {
                ConnectionManager.Refresh();
            }
            // Each side is looked up again by its interface id; a side whose adapter is gone comes
            // back null.
            if (ncPub != null && ncPub.adapter.nwInterface != null)
            {
                ncPub = ConnectionManager.GetConnection(GuidWrapper.Parse(
                                                                ncPub.adapter.nwInterface.Id));
            }
            if (ncPri != null && ncPri.adapter.nwInterface != null)
            {
                ncPri = ConnectionManager.GetConnection(GuidWrapper.Parse(
                                                                ncPri.adapter.nwInterface.Id));
            }
        }

        /// <summary>
        /// Linear search of the cached list; it reflects the state of the last Refresh, not the
        /// live system.
        /// </summary>
        private static NetConnectionProperty GetConnection(Guid adapter_id)
        {
            Logger.Instance.Debug("GetConnection(): " + adapter_id.ToString());
            foreach (NetConnectionProperty connProp in _connsList)
            {
                if (adapter_id.Equals(GuidWrapper.Parse(connProp.adapter.iProps.Guid)))
                {
                    return connProp;
                }
            }
            return null;
        }

        public static void Refresh(ref NetConnectionProperty connProp)
        {
            // Returns at once on null, so no refresh happens for a missing property.
            if (connProp == null)
            {
                return;
            }
            
            Refresh();
            foreach (NetConnectionProperty refreshedProp in _connsList)
            {
                // Interface ids are compared case-insensitively because they are GUID strings
                // whose case may differ. An adapter with no network interface matches nothing.
                if (connProp.adapter.nwInterface != null && refreshedProp.adapter.nwInterface != null &&
                    connProp.adapter.nwInterface.Id.Equals(refreshedProp.
                    adapter.nwInterface.Id, StringComparison.OrdinalIgnoreCase))
                {
                    connProp = refreshedProp;
                    Logger.Instance.Info("Refresh NetConnectionProperty: " + connProp.adapter.nwInterface.Id);
                    return;
                }
            }
            // When the adapter is no longer listed, the caller keeps its old object but with the
            // connection and network cleared, which marks it disconnected for MatchConnected and
            // MatchInternetConnected.
            connProp.iNetConn = null;
            connProp.iNetwork = null;
        }

        /// <summary>
        /// Refresh all contents.
        /// </summary>
        public static void Refresh()
        {
            var adapters = IcsManager.Instance.GetAvailableAdapters();
            var conns = NetworkListCollector.Instance.GetNetworkConnections();

            // Replaces the shared list in a single assignment; readers holding the old list keep
            // using it unchanged.
            _connsList = GetConnections(adapters, conns);

            Logger.Instance.Debug("GetAvailableAdapters()：");
            // If either source returned null, these loops throw after _connsList has been set to
            // null.
            foreach (var adapter in adapters)
            {
                Logger.Instance.Debug(adapter.iProps.Name + ": " + adapter.iProps.Guid);
            }

            Logger.Instance.Debug("GetNetworkConnections()：");
            foreach (var conn in conns)
            {
                Logger.Instance.Debug(conn.GetNetwork().GetName() + ": " + conn.GetAdapterId().ToString());
            }

            Logger.Instance.Debug("AvailableConnections：");
            foreach (NetConnectionProperty connProp in _connsList)
            {
                // Every entry in the list has iNetConn and iNetwork set, since GetConnections
                // fills both before adding it.
                Logger.Instance.Debug(
                        connProp.adapter.iProps.Name + ": " + connProp.iNetwork.GetName() +
                        "; IsConnectedToInternet: " + connProp.iNetConn.IsConnectedToInternet +
                        "; IsConnected: " + connProp.iNetConn.IsConnected);
            }
        }

        /// <summary>
        /// Get a list of ids that can be used as the Public ICS network adapter, which is the 
        /// adapters set exclude Microsoft VirtualWi-Fi Miniport Adapter that can be used as the Private network adapter.
        /// 
        /// note, all NetworkAdapters that can be used as the Public ICS adapter, and all of their 
        /// network connections must be IEEE 802.3 wire line connection, thus, such as on different operating 
        /// systems, when the network adapter in use on Win7  is Qualcomm Atheros WiFi Adapter, even it can be used as 
        /// the public ICS adapter, its network connection is IEEE 802.11, and the result of 
        /// ConnectionManager.GetConnections that we derived is null in that condition. In other words, when the adapter 
        /// in use is a wireless adapter, we can not open an ICS connection.
        /// 
        /// and reminder, constructed by a pair of adapter and its network connection, an available NetConnectionProperty 
        /// comes from GetConnections, must match an ICS adapter.
        /// </summary>
        /// <returns>ICS adapter id list</returns>
        private static List<Guid> GetPublicIcsAdapterIds()
        {
            var adapters = IcsManager.Instance.GetAvailableAdapters();
            List<Guid> ids = new List<Guid>();
            // Adapter GUIDs are parsed through GuidWrapper on both sides, so the comparison is by
            // Guid value rather than by string form.
            Guid Id_vmm = NetworkDeviceTool.GetVirtualWifiAdapterId();
            foreach (NetworkAdapter adapter in adapters)
            {
                // according to the Company's project specification, Let the Microsoft Virtual WiFi Miniport 
                // Adapter does not serve as the Publish network adapter.
                if (!Id_vmm.Equals(GuidWrapper.Parse(adapter.iProps.Guid)))
                {
                    ids.Add(GuidWrapper.Parse(adapter.iProps.Guid));
                    Logger.Instance.Debug(adapter.iProps.Name + ": " + adapter.iProps.Guid);
                }
            }
            ids.TrimExcess();

            return ids;
        }

        /// <summary>
        /// Get the id of the sharing NetworkAdapter of the given connection type.
        /// </summary>
        /// <returns>Network adapter Guid</returns>
        private static Guid GetSharingAdapterId(tagSHARINGCONNECTIONTYPE connectionType)
        {
            var adapters = IcsManager.Instance.GetAvailableAdapters();
            foreach (NetworkAdapter adapter in adapters)
            {
                // Returns the first adapter with sharing on and the requested role; Guid.Empty
                // means none matched.
                if (adapter.iConfig.SharingEnabled &&
                   adapter.iConfig.SharingConnectionType == connectionType)
                {
                    return GuidWrapper.Parse(adapter.iProps.Guid);
                }
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Find the network adapter with the given id in the network adapter list.
        /// </summary>
        /// <param name="adapters">Network adapter list</param>
        /// <param name="id">id of the network adapter</param>
        /// <returns>the network adapter, or null if not found</returns>
        private static NetworkAdapter FindAdapter(List<NetworkAdapter> adapters, Guid id)
        {
            foreach (NetworkAdapter adapter in adapters)
            {
                if (id.Equals(GuidWrapper.Parse(adapter.iProps.Guid)))
                {
                    return adapter;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Find a network connection based on specific criteria.
    /// </summary>
    internal class ConnectionSelector
    {
        private List<NetConnectionProperty> m_List;
        private List<Guid> m_publicAdapters;  // adapters can be used as public ICS adapter.
        public ConnectionSelector(List<NetConnectionProperty> list, List<Guid> publicAdapters)
        {
            if (list == null || publicAdapters == null)
            {
                // Both lists are required because every match method walks them without null
                // checks.
                throw new ArgumentNullException();
            }
            this.m_List = list;
            this.m_publicAdapters = publicAdapters;
        }

        /// <summary>
        /// Get the Public connection adapter that is in use.
        /// </summary>
        /// <returns>the pointer of the network adapter done</returns>
        public NetConnectionProperty GetPublicConnectedConnection()
        {
            // Candidates are limited to adapters listed as possible public adapters before any
            // connectivity check.
            List<NetConnectionProperty> retList =
                                m_List.FindAll(MatchPhysical);

            NetConnectionProperty retNcp = null;

            if (retList.Count < 1)
            {
                return null;
            }

            // check connection
            List<NetConnectionProperty> physicalList = retList;
            // Connections with internet access are preferred; only when none have it does the
            // choice fall back to merely connected ones from the same candidate set.
            retList = retList.FindAll(MatchInternetConnected);
            if (retList.Count < 1)
            {
                retList = physicalList.FindAll(MatchConnected);
            }

            if (retList.Count < 1)
            {
                return null;
            }

            // match VPN adapter.
            retNcp = retList.Find(MatchVpn);
            if (retNcp != null)
            {
                return retNcp;
            }

            // match Ethernet adapter.
            retNcp = retList.Find(MatchEthernet);
            if (retNcp != null)
            {
                return retNcp;
            }

            // match Wireless adapter.
            retNcp = retList.Find(MatchWireless);
            if (retNcp != null)
            {
                return retNcp;
            }

            // return the first item
            return retList[0];
        }

        /// <summary>
        /// Match network adapter Role of Public.
        /// </summary>
        /// <param name="x">the status pointer of the network adapter</param>
        /// <returns>true if network adapter x as Public role</returns>
        public bool MatchPublic(NetConnectionProperty x)
        {
            if (x == null || x.adapter.iConfig == null)
            {
                return false;
            }
            return (x.adapter.iConfig.SharingConnectionType == tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC);
        }

        /// <summary>
        /// Match network adapter that may become Public network adapter
        /// </summary>
        /// <param name="x">the status pointer of the network adapter</param>
        /// <returns>true if network adapter x in the role set of Public adapter</returns>
        public bool MatchPhysical(NetConnectionProperty x)
        {
            if (x == null || x.adapter.iProps == null)
            {
                return false;
            }
            // Membership is checked by parsed Guid, so string formatting of the adapter GUID does
            // not matter.
            foreach (Guid id in this.m_publicAdapters)
            {
                if (id.Equals(GuidWrapper.Parse(x.adapter.iProps.Guid)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Match network adapter Role of Private.
        /// </summary>
        /// <param name="x">the status pointer of the network adapter</param>
        /// <returns>true if network adapter x as Private role</returns>
        public bool MatchPrivate(NetConnectionProperty x)
        {
            if (x == null || x.adapter.iConfig == null)
            {
                return false;
            }
            return (x.adapter.iConfig.SharingConnectionType == tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PRIVATE);
        }

        public bool MatchInternetConnected(NetConnectionProperty x)
        {
            if (x == null || x.iNetConn == null)
            {
                return false;
            }
            return x.iNetConn.IsConnectedToInternet;
        }

        public bool MatchConnected(NetConnectionProperty x)
        {
            if (x == null || x.iNetConn == null)
            {
                return false;
            }
            return x.iNetConn.IsConnected;
        }

        /// <summary>
        /// match Ethernet adapter.
        /// </summary>
        public bool MatchEthernet(NetConnectionProperty x)
        {
            if (x == null || x.adapter.nwInterface == null)
            {
                return false;
            }
            return (x.adapter.nwInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet);
        }

        /// <summary>
        /// Match Wireless adapter
        /// </summary>
        public bool MatchWireless(NetConnectionProperty x)
        {
            if (x == null || x.adapter.nwInterface == null)
            {
                return false;
            }
            return (x.adapter.nwInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);
        }

        /// <summary>
        ///  Match VPN adapter
        /// </summary>
        public bool MatchVpn(NetConnectionProperty x)
        {
            if (x == null || x.adapter.nwInterface == null)
            {
                return false;
            }
            return (x.adapter.nwInterface.NetworkInterfaceType == NetworkInterfaceType.Tunnel);
        }
    }
}
