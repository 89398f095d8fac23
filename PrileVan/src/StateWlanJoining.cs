using System.Net;
using FenbeRia;

namespace PrileVan
{
    /// <summary>
    /// Joining the LAN group of the host whose invite was accepted (var: its DmWlanUser). Once
    /// connected, the TCP client sends the login request; the base handles the host's answer.
    /// </summary>
    public class StateWlanJoining : StateGroupJoining
    {
        public StateWlanJoining(IStateContext stateContext)
            : base(StateID.WlanJoining, stateContext)
        {
        }

        protected override void TransitionToJoinedState()
        {
            Transition(StateID.WlanJoined, this.Cause);
        }

        protected override void Worker_DoWork(StateTransitionCause cause, object var)
        {
            DmWlanUser host = var as DmWlanUser;
            if (host == null)
            {
                Transition(StateID.Failed, StateTransitionCause.CommonError, connectingHostName);
                return;
            }
            connectingHostName = host.Nick;
            Context.Update("Wlan joining...");
            NetworkManager.Instance.JoinWlanGroup(IPAddress.Parse(host.Ip), NetworkManager.TCP_PORT);
        }
    }
}
