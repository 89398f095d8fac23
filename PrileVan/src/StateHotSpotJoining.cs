using FenbeRia;

namespace PrileVan
{
    /// <summary>
    /// Joining a group hotspot (var: its SSID, as scanned by NetworkManager): connects the
    /// wireless adapter with the password the SSID gives, then the group at the address and port
    /// the SSID carries. The base handles the host's answer.
    /// </summary>
    public class StateHotSpotJoining : StateGroupJoining
    {
        public StateHotSpotJoining(IStateContext stateContext)
            : base(StateID.HotSpotJoining, stateContext)
        {
        }

        protected override void TransitionToJoinedState()
        {
            Transition(StateID.HotSpotJoined, this.Cause);
        }

        protected override void Worker_DoWork(StateTransitionCause cause, object var)
        {
            string ssid = var as string;
            SsidInfo ssidInfo = ssid == null ? null : NetworkManager.GenerateSsidInfo(ssid);
            if (ssidInfo == null)
            {
                Transition(StateID.Failed, StateTransitionCause.CommonError, connectingHostName);
                return;
            }
            connectingHostName = ssidInfo.displayName;
            Context.Update("HotSpot joining...");

            string key = NetworkManager.Instance.GeneratePasswordFromSsid(ssid);
            VirtualWifi.ConnectResult result = VirtualWifi.ConnectToWifi(NetworkManager.Instance.GetHotspotStruct(ssid), key);
            if (result != VirtualWifi.ConnectResult.Success)
            {
                Logger.Instance.Info("connect to hotspot failed: " + result);
                Transition(StateID.Failed, StateTransitionCause.CommonError, connectingHostName);
                return;
            }
            NetworkManager.Instance.JoinGroup(ssidInfo.staticIpSubnet, ssidInfo.port);
        }
    }
}
