// Stand-in for the NETWORKLIST COM type library (netprofm.dll, Network List Manager), which
// exists only on Windows. Each network interface of this machine, loopback aside, is one
// connection on a network of its own; an interface that is up is connected, and with an IPv4
// gateway it counts as connected to the internet. Only the members that the project calls are
// here; no events are raised (the manager offers no connection point).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using NETCONLib;

namespace NETWORKLIST
{
    [Flags]
    public enum NLM_CONNECTIVITY
    {
        NLM_CONNECTIVITY_DISCONNECTED = 0,
        NLM_CONNECTIVITY_IPV4_INTERNET = 0x40,
        NLM_CONNECTIVITY_IPV6_INTERNET = 0x400
    }

    public enum NLM_NETWORK_PROPERTY_CHANGE
    {
        NLM_NETWORK_PROPERTY_CHANGE_CONNECTION = 0x01
    }

    public enum NLM_ENUM_NETWORK
    {
        NLM_ENUM_NETWORK_CONNECTED = 0x01,
        NLM_ENUM_NETWORK_DISCONNECTED = 0x02,
        NLM_ENUM_NETWORK_ALL = 0x03
    }

    public enum NLM_DOMAIN_TYPE
    {
        NLM_DOMAIN_TYPE_NON_DOMAIN_NETWORK = 0
    }

    public interface IEnumNetworks : IEnumerable
    {
    }

    public interface IEnumNetworkConnections : IEnumerable
    {
    }

    public interface INetwork
    {
        string GetName();
        Guid GetNetworkId();
        IEnumNetworkConnections GetNetworkConnections();
    }

    public interface INetworkConnection
    {
        bool IsConnected { get; }
        bool IsConnectedToInternet { get; }
        INetwork GetNetwork();
        Guid GetAdapterId();
        Guid GetConnectionId();
        NLM_DOMAIN_TYPE GetDomainType();
    }

    public interface INetworkEvents
    {
        void NetworkAdded(Guid networkId);
        void NetworkDeleted(Guid networkId);
        void NetworkConnectivityChanged(Guid networkId, NLM_CONNECTIVITY newConnectivity);
        void NetworkPropertyChanged(Guid networkId, NLM_NETWORK_PROPERTY_CHANGE flags);
    }

    public interface INetworkListManager
    {
        IEnumNetworks GetNetworks(NLM_ENUM_NETWORK Flags);
        IEnumNetworkConnections GetNetworkConnections();
        INetworkConnection GetNetworkConnection(Guid gdNetworkConnectionId);
        INetwork GetNetwork(Guid gdNetworkId);
    }

    public class NetworkListManagerClass : INetworkListManager
    {
        public IEnumNetworks GetNetworks(NLM_ENUM_NETWORK Flags)
        {
            Networks list = new Networks();
            foreach (Connection c in Connection.All())
            {
                NLM_ENUM_NETWORK state = c.IsConnected ? NLM_ENUM_NETWORK.NLM_ENUM_NETWORK_CONNECTED : NLM_ENUM_NETWORK.NLM_ENUM_NETWORK_DISCONNECTED;
                if ((Flags & state) != 0)
                {
                    list.Add(c.GetNetwork());
                }
            }
            return list;
        }

        public IEnumNetworkConnections GetNetworkConnections()
        {
            Connections list = new Connections();
            list.AddRange(Connection.All());
            return list;
        }

        public INetworkConnection GetNetworkConnection(Guid gdNetworkConnectionId)
        {
            return Connection.All().Find(c => c.GetConnectionId() == gdNetworkConnectionId);
        }

        public INetwork GetNetwork(Guid gdNetworkId)
        {
            Connection conn = Connection.All().Find(c => c.GetNetwork().GetNetworkId() == gdNetworkId);
            return conn == null ? null : conn.GetNetwork();
        }

        private class Networks : List<INetwork>, IEnumNetworks
        {
        }

        private class Connections : List<INetworkConnection>, IEnumNetworkConnections
        {
        }

        private class Connection : INetworkConnection, INetwork
        {
            private readonly NetworkInterface ni;

            private Connection(NetworkInterface ni)
            {
                this.ni = ni;
            }

            public static List<Connection> All()
            {
                List<Connection> list = new List<Connection>();
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        list.Add(new Connection(ni));
                    }
                }
                return list;
            }

            // A GUID made from the interface id and what it names, so each stays the same.
            private Guid MadeId(string kind)
            {
                using (MD5 md5 = MD5.Create())
                {
                    return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(kind + ":" + ni.Id)));
                }
            }

            public bool IsConnected
            {
                get { return ni.OperationalStatus == OperationalStatus.Up || ni.OperationalStatus == OperationalStatus.Unknown; }
            }

            public bool IsConnectedToInternet
            {
                get
                {
                    if (!IsConnected)
                    {
                        return false;
                    }
                    foreach (GatewayIPAddressInformation gw in ni.GetIPProperties().GatewayAddresses)
                    {
                        if (gw.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }

            public INetwork GetNetwork()
            {
                return this;
            }

            public Guid GetAdapterId()
            {
                return NetSharingManagerClass.AdapterGuid(ni.Id);
            }

            public Guid GetConnectionId()
            {
                return MadeId("connection");
            }

            public NLM_DOMAIN_TYPE GetDomainType()
            {
                // GetDomainType always reports a non-domain network in this stub, while Windows
                // also reports domain networks and domain-authenticated networks.
                return NLM_DOMAIN_TYPE.NLM_DOMAIN_TYPE_NON_DOMAIN_NETWORK;
            }

            public string GetName()
            {
                return ni.Name;
            }

            public Guid GetNetworkId()
            {
                return MadeId("network");
            }

            public IEnumNetworkConnections GetNetworkConnections()
            {
                Connections list = new Connections();
                list.Add(this);
                return list;
            }
        }
    }
}
