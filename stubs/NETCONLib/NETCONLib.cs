// Stand-in for the NETCONLib COM type library (hnetcfg.dll, Internet Connection Sharing),
// which exists only on Windows. Connections are this machine's network interfaces; the
// sharing settings are kept in memory for the life of the process. Only the members that
// the project calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace NETCONLib
{
    public enum tagSHARINGCONNECTIONTYPE
    {
        ICSSHARINGTYPE_PUBLIC = 0,
        ICSSHARINGTYPE_PRIVATE = 1
    }

    public enum tagNETCON_STATUS
    {
        NCS_DISCONNECTED = 0,
        NCS_CONNECTED = 2,
        NCS_MEDIA_DISCONNECTED = 7
    }

    public enum tagNETCON_MEDIATYPE
    {
        NCM_NONE = 0,
        NCM_LAN = 3
    }

    public interface INetConnection
    {
        void GetUiObjectClassId(out Guid pclsid);
    }

    public interface INetConnectionProps
    {
        string Guid { get; }
        string Name { get; }
        string DeviceName { get; }
        tagNETCON_STATUS Status { get; }
        tagNETCON_MEDIATYPE MediaType { get; }
        uint Characteristics { get; }
    }

    public interface INetSharingConfiguration
    {
        bool SharingEnabled { get; }
        tagSHARINGCONNECTIONTYPE SharingConnectionType { get; }
        bool InternetFirewallEnabled { get; }
        void EnableSharing(tagSHARINGCONNECTIONTYPE Type);
        void DisableSharing();
    }

    public interface INetSharingEveryConnectionCollection : IEnumerable
    {
    }

    public interface INetSharingManager
    {
        INetSharingEveryConnectionCollection EnumEveryConnection { get; }
        INetConnectionProps get_NetConnectionProps(INetConnection pNetConnection);
        INetSharingConfiguration get_INetSharingConfigurationForINetConnection(INetConnection pNetConnection);
        INetSharingConfiguration this[INetConnection pNetConnection] { get; }
    }

    [ComImport, Guid("7d1f3a52-6c1e-4b0e-9a52-3f0c4e2b8a11"), CoClass(typeof(NetSharingManagerClass))]
    public interface NetSharingManager : INetSharingManager
    {
    }

    public class NetSharingManagerClass : NetSharingManager
    {
        // Interface id -> sharing type of the connections that share; shared by every manager.
        private static readonly Dictionary<string, tagSHARINGCONNECTIONTYPE> sharing = new Dictionary<string, tagSHARINGCONNECTIONTYPE>();

        public INetSharingEveryConnectionCollection EnumEveryConnection
        {
            get
            {
                Connections list = new Connections();
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    list.Add(new Connection(ni));
                }
                return list;
            }
        }

        public INetConnectionProps get_NetConnectionProps(INetConnection pNetConnection)
        {
            return (Connection)pNetConnection;
        }

        public INetSharingConfiguration get_INetSharingConfigurationForINetConnection(INetConnection pNetConnection)
        {
            return new Configuration(((Connection)pNetConnection).Interface.Id);
        }

        public INetSharingConfiguration this[INetConnection pNetConnection]
        {
            get { return get_INetSharingConfigurationForINetConnection(pNetConnection); }
        }

        // The interface id itself where it is a GUID (Windows), else a GUID made from it; the
        // NETWORKLIST and NativeWifi stand-ins name adapters the same way.
        internal static Guid AdapterGuid(string interfaceId)
        {
            Guid id;
            if (!System.Guid.TryParse(interfaceId, out id))
            {
                using (MD5 md5 = MD5.Create())
                {
                    id = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(interfaceId)));
                }
            }
            return id;
        }

        private class Connections : List<INetConnection>, INetSharingEveryConnectionCollection
        {
        }

        private class Connection : INetConnection, INetConnectionProps
        {
            public readonly NetworkInterface Interface;

            public Connection(NetworkInterface ni)
            {
                Interface = ni;
            }

            public void GetUiObjectClassId(out Guid pclsid)
            {
                // GetUiObjectClassId always gives Guid.Empty in this stub, while Windows gives the
                // class id of the connection's user-interface object.
                pclsid = System.Guid.Empty;
            }

            // Windows names adapters by GUID; here the GUID is made from the interface id, so
            // it stays the same for one interface.
            public string Guid
            {
                get { return AdapterGuid(Interface.Id).ToString("B").ToUpperInvariant(); }
            }

            public string Name
            {
                get { return Interface.Name; }
            }

            public string DeviceName
            {
                get { return Interface.Description; }
            }

            public tagNETCON_STATUS Status
            {
                get
                {
                    // Status never gives NCS_DISCONNECTED in this stub: an interface that is not
                    // up (or unknown) is reported as media-disconnected, while Windows reports a
                    // disabled connection as NCS_DISCONNECTED.
                    return Interface.OperationalStatus == OperationalStatus.Up || Interface.OperationalStatus == OperationalStatus.Unknown
                        ? tagNETCON_STATUS.NCS_CONNECTED : tagNETCON_STATUS.NCS_MEDIA_DISCONNECTED;
                }
            }

            public tagNETCON_MEDIATYPE MediaType
            {
                get { return Interface.NetworkInterfaceType == NetworkInterfaceType.Loopback ? tagNETCON_MEDIATYPE.NCM_NONE : tagNETCON_MEDIATYPE.NCM_LAN; }
            }

            public uint Characteristics
            {
                // Characteristics is always 0 in this stub, while Windows reports the connection's
                // NCCF_ flags here.
                get { return 0; }
            }
        }

        private class Configuration : INetSharingConfiguration
        {
            private readonly string id;

            public Configuration(string id)
            {
                this.id = id;
            }

            public bool SharingEnabled
            {
                get { lock (sharing) { return sharing.ContainsKey(id); } }
            }

            public tagSHARINGCONNECTIONTYPE SharingConnectionType
            {
                get
                {
                    lock (sharing)
                    {
                        tagSHARINGCONNECTIONTYPE type;
                        return sharing.TryGetValue(id, out type) ? type : tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC;
                    }
                }
            }

            public bool InternetFirewallEnabled
            {
                get { return false; }
            }

            public void EnableSharing(tagSHARINGCONNECTIONTYPE Type)
            {
                lock (sharing)
                {
                    sharing[id] = Type;
                }
            }

            public void DisableSharing()
            {
                lock (sharing)
                {
                    sharing.Remove(id);
                }
            }
        }
    }
}
