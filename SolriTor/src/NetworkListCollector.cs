/*
 * Lazily creates one shared Network List Manager COM object and exposes its networks and
 * connections as plain lists. Every query catches exceptions, logs them and returns an empty list
 * or null instead of throwing. Close drops the shared instance, so the next Instance access builds
 * a new manager.
 */
using System;
using System.Collections.Generic;

namespace SolriTor
{
    public class NetworkListCollector
    {
        private NETWORKLIST.INetworkListManager m_Nlm;
        private static NetworkListCollector _instance;
        private NetworkListCollector()
        {
            m_Nlm = new NETWORKLIST.NetworkListManagerClass();
        }

        /// <summary>
        /// Returns null when constructing the COM object throws. The next access tries again
        /// because _instance is still null.
        /// </summary>
        public static NetworkListCollector Instance
        {
            get
            {
                if (_instance == null)
                {
                    try
                    {
                        _instance = new NetworkListCollector();
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error("NetworkListCollector Instance: " + e.ToString());
                    }
                }
                return _instance;
            }
        }
        public void Close()
        {
            // Callers holding the old instance keep it; only later Instance calls get a new one.
            _instance = null;
        }

        private List<NETWORKLIST.INetwork> EnumNetworks(NETWORKLIST.NLM_ENUM_NETWORK nwFlag)
        {
            List<NETWORKLIST.INetwork> networks = new List<NETWORKLIST.INetwork>();
            try
            {
                // Copies the COM enumeration into a List so callers can count and index it. An
                // error mid-enumeration clears what was copied and gives an empty list.
                NETWORKLIST.IEnumNetworks connectedNws = m_Nlm.GetNetworks(nwFlag);
                foreach (NETWORKLIST.INetwork nw in connectedNws)
                {
                    networks.Add(nw);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("EnumNetworks(): " + e.ToString());
                networks.Clear();
            }
            networks.TrimExcess();
            return networks;
        }

        private List<NETWORKLIST.INetworkConnection> EnumConnections()
        {
            List<NETWORKLIST.INetworkConnection> conns = new List<NETWORKLIST.INetworkConnection>();
            try
            {
                NETWORKLIST.IEnumNetworkConnections nwConns = m_Nlm.GetNetworkConnections();
                foreach (NETWORKLIST.INetworkConnection conn in nwConns)
                {
                    conns.Add(conn);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("EnumConnections(): " + e.ToString());
                conns.Clear();
            }
            conns.TrimExcess();
            return conns;
        }

        public List<NETWORKLIST.INetwork> GetConnectedNetworks()
        {
            // Restricted to networks that are currently connected, using the connected enumeration
            // flag.
            return EnumNetworks(NETWORKLIST.NLM_ENUM_NETWORK.NLM_ENUM_NETWORK_CONNECTED);
        }

        public List<NETWORKLIST.INetworkConnection> GetNetworkConnections()
        {
            return EnumConnections();
        }

        public NETWORKLIST.INetworkConnection GetNetworkConnection(Guid gdNetworkConnectionId)
        {
            try
            {
                // Any exception from the lookup is logged and becomes a null result.
                return m_Nlm.GetNetworkConnection(gdNetworkConnectionId);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("GetNetworkConnection(Guid): " + e.ToString());
                return null;
            }
        }

        public NETWORKLIST.INetwork GetNetwork(Guid gdNetworkId)
        {
            try
            {
                return m_Nlm.GetNetwork(gdNetworkId);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("GetNetwork(Guid): " + e.ToString());
                return null;
            }
        }

        public List<NETWORKLIST.INetworkConnection> GetNetworkConnections(Guid networkId)
        {
            List<NETWORKLIST.INetworkConnection> conns = new List<NETWORKLIST.INetworkConnection>();
            try
            {
                // GetNetwork returns null on failure. The next call then throws, and the catch
                // returns an empty list.
                NETWORKLIST.INetwork nw = GetNetwork(networkId);
                NETWORKLIST.IEnumNetworkConnections netConns = nw.GetNetworkConnections();
                foreach (NETWORKLIST.INetworkConnection conn in netConns)
                {
                    conns.Add(conn);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("GetNetworkConnections(Guid): " + e.ToString());
                conns.Clear();
            }
            conns.TrimExcess();
            return conns;
        }
    }
}
