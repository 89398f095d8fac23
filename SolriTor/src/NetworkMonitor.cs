/*
 * Subscribes a caller-supplied INetworkEvents sink to Network List Manager events through the COM
 * connection point for that interface. Calls must run in order. RegEventHandler comes first, then
 * StartMonitor, which stores the connection point and advise cookie. StopMonitor then unadvises
 * using them. Instance is a lazy singleton that is null if the COM object cannot be created.
 */
using System;
using System.Runtime.InteropServices.ComTypes;

namespace SolriTor
{
    class NetworkMonitor
    {
        private Int32 m_Cookie;
        private IConnectionPoint m_Icp;
        private NETWORKLIST.INetworkListManager m_Nlm;
        private NETWORKLIST.INetworkEvents _EventHandler;
        private static NetworkMonitor _instance;

        public static NetworkMonitor Instance
        {
            get
            {
                if (_instance == null)
                {
                    try
                    {
                        _instance = new NetworkMonitor();
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error("NetworkMonitor Instance: " + e.ToString());
                    }
                }
                return _instance;

            }
        }

        public void Close()
        {
            // Clears the singleton and the handler without unadvising, so StopMonitor belongs
            // before Close.
            _instance = null;
            _EventHandler = null;
        }

        public void RegEventHandler(NETWORKLIST.INetworkEvents handler)
        {
            _EventHandler = handler;
        }


        private NetworkMonitor()
        {
            m_Nlm = new NETWORKLIST.NetworkListManagerClass();
        }




        public bool StartMonitor()
        {
            bool bSuccess = true;
            Logger.Instance.Info("====>START MONITOR");
            try
            {
                IConnectionPointContainer icpc = (IConnectionPointContainer)m_Nlm;
                Guid guid = typeof(NETWORKLIST.INetworkEvents).GUID;
                icpc.FindConnectionPoint(ref guid, out m_Icp);
                // Without a registered handler, the connection point is still looked up and the
                // method reports success, but no events arrive.
                if (_EventHandler != null)
                {
                    m_Icp.Advise(_EventHandler, out m_Cookie);
                }
                Logger.Instance.Info("====>START MONITOR SUCCESS");
            }
            catch (Exception e)
            {
                Logger.Instance.Info(e.ToString());
                Logger.Instance.Info("====>START MONITOR FAIL");
                bSuccess = false;
            }
            return bSuccess;
        }

        public Boolean StopMonitor()
        {
            bool bSuccess = true;
            Logger.Instance.Info("====>STOP MONITOR");
            try
            {
                // Uses the cookie from the last Advise. If StartMonitor never ran or failed before
                // finding the connection point, m_Icp is null and this reports false.
                m_Icp.Unadvise(m_Cookie);
                Logger.Instance.Info("====>STOP MONITOR SUCCESS");
            }
            catch (Exception e)
            {
                Logger.Instance.Info(e.ToString());
                Logger.Instance.Info("====>STOP MONITOR FAIL");
                bSuccess = false;
            }
            return bSuccess;
        }

    }
}
