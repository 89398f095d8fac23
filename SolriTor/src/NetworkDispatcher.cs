/*
 * Receives Network List Manager events as a COM INetworkEvents sink. Each event is logged and
 * forwarded to the handler given at construction, as a NetworkEventArgs holding the network id and
 * a NetworkEvent code. Connectivity changes are reduced to one of three codes, checked in order:
 * disconnected, internet reachable, or connected without internet.
 */
using System;
using System.Text;

namespace SolriTor
{
    /// <summary>
    /// Payload for forwarded events: the network id as reported and the code chosen by the
    /// dispatcher.
    /// </summary>
    public class NetworkEventArgs : EventArgs
    {
        public Guid nwId;
        public NetworkEvent code;

        public NetworkEventArgs(Guid id, NetworkEvent e)
        {
            nwId = id;
            code = e;
        }
    }

    class NetworkDispatcher : NETWORKLIST.INetworkEvents
    {
        private event EventHandler<NetworkEventArgs> NetworkEventHandler;

        public NetworkDispatcher(EventHandler<NetworkEventArgs> handler)
        {
            // A handler is required, so the private event starts with exactly this one subscriber.
            if (handler == null)
            {
                throw new ArgumentNullException();
            }
            NetworkEventHandler += handler;
        }

        private void NewEvent(NetworkEventArgs e)
        {
            if (NetworkEventHandler != null)
            {
                NetworkEventHandler(this, e);
            }
        }

        private bool IsConnectedToInternet(NETWORKLIST.NLM_CONNECTIVITY newConnectivity)
        {
            // Either the IPv4 or the IPv6 internet bit is enough. Any other flags set alongside do
            // not matter.
            if ((((newConnectivity & NETWORKLIST.NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_INTERNET) == NETWORKLIST.NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_INTERNET)
                 || ((newConnectivity & NETWORKLIST.NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV6_INTERNET) == NETWORKLIST.NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV6_INTERNET)))
                return true;
            return false;
        }

        private bool IsConnected(NETWORKLIST.NLM_CONNECTIVITY newConnectivity)
        {
            // Only the exact disconnected value counts as disconnected; a value with any flag set
            // counts as connected.
            if (newConnectivity == NETWORKLIST.NLM_CONNECTIVITY.NLM_CONNECTIVITY_DISCONNECTED)
                return false;
            return true;
        }


        protected string ConnectivityToString(string name, NETWORKLIST.NLM_CONNECTIVITY newConnectivity)
        {
            string msg = "";
            StringBuilder sb = new StringBuilder();
            // The zero value is handled first because the loop below skips zero, which would leave
            // the flag list empty.
            if (newConnectivity == NETWORKLIST.NLM_CONNECTIVITY.NLM_CONNECTIVITY_DISCONNECTED)
                return string.Format("{0} connectivity changed : {1}", name, newConnectivity);

            int[] values = (int[])Enum.GetValues(typeof(NETWORKLIST.NLM_CONNECTIVITY));

            foreach (int value in values)
            {
                // Adds the name of every defined flag whose bits are all present, each followed by
                // " | ". For example, with both internet flags set, both names appear, and the
                // trailing separator is kept.
                if ((value & (int)newConnectivity) == value && value != 0)
                {
                    msg += Enum.GetName(typeof(NETWORKLIST.NLM_CONNECTIVITY), value);
                    msg += " | ";
                }
            }

            sb.AppendFormat("{0:s} connectivity changed : {1:s}", name, msg);
            return sb.ToString();
        }

        public void NetworkConnectivityChanged(Guid nwId, NETWORKLIST.NLM_CONNECTIVITY newConnectivity)
        {
            Logger.Instance.Info(ConnectivityToString(nwId.ToString(), newConnectivity));

            if (!IsConnected(newConnectivity))
            {
                Logger.Instance.Info(nwId + " : disconnect");
                NewEvent(new NetworkEventArgs(nwId, NetworkEvent.DISCONNECT));
                return;
            }

            // This runs after the disconnection check, so a value with an internet flag is
            // reported as CONNECTEDTOINTERNET and never also as CONNECTED.
            if (IsConnectedToInternet(newConnectivity))
            {
                Logger.Instance.Info(nwId + " : connecttointernet");
                NewEvent(new NetworkEventArgs(nwId, NetworkEvent.CONNECTEDTOINTERNET));
                return;
            }
            
            Logger.Instance.Info(nwId + " : connect");
            NewEvent(new NetworkEventArgs(nwId, NetworkEvent.CONNECTED));
            return;

        }

        public void NetworkAdded(Guid nwId)
        {
            Logger.Instance.Info(nwId + " : added");
            NewEvent(new NetworkEventArgs(nwId, NetworkEvent.ADDED));
            return;
        }

        public void NetworkDeleted(Guid nwId)
        {
            Logger.Instance.Info(nwId + " : deleted");
            NewEvent(new NetworkEventArgs(nwId, NetworkEvent.DELETED));
            return;
        }

        public void NetworkPropertyChanged(Guid nwId, NETWORKLIST.NLM_NETWORK_PROPERTY_CHANGE flag)
        {
            Logger.Instance.Info(nwId + " property changed : " + flag);
            // Only changes that include the connection flag are forwarded. Other property flags
            // are just logged.
            if ((flag & NETWORKLIST.NLM_NETWORK_PROPERTY_CHANGE.NLM_NETWORK_PROPERTY_CHANGE_CONNECTION) != 0)
            {
                NewEvent(new NetworkEventArgs(nwId, NetworkEvent.PROPERTY_CHANGE_CONNECTION));
            }
        }

    }
}
