/*
 * Engine state for a running hotspot group. It reuses the group-hosting behaviour of
 * StateGroupStarted, and on entry it marks the local user as creator and sets the engine's hotspot
 * flag. On exit it chooses by cause whether and how the hotspot is stopped. Network-interface
 * events can send it to Idle, AllStarted or Failed, and entry with LanDisconnected or exit with
 * LanConnected does nothing.
 */
using FenbeRia;

namespace PrileVan
{
    public class StateHotSpotStarted : StateGroupStarted
    {
        public StateHotSpotStarted(IStateContext stateContext) :
            base(StateID.HotSpotStarted, stateContext)
        {
        }

        /// <summary>
        /// Lets subclasses such as StateAllStarted reuse this behaviour under their own state id.
        /// </summary>
        public StateHotSpotStarted(StateID id, IStateContext stateContext) :
            base(id, stateContext)
        {
        }

        protected override void Worker_DoWork(StateTransitionCause cause, object var)
        {
            Context.Update("HotSpot started");
        }

        public override void HandleNiEvent(DmNiType type, DmNiStatus status, object var)
        {
            // A WLAN STARTED event takes priority over the other checks and sends the engine to
            // Idle.
            if (type == DmNiType.WLAN && status == DmNiStatus.STARTED)
            {
                Transition(StateID.Idle, StateTransitionCause.EngineStart, null);
                return;
            }
            if (type == DmNiType.LAN || type == DmNiType.WLAN)
            {
                // LAN or WLAN going inactive moves to AllStarted only when no remote user is
                // connected; with clients present the event is ignored.
                if (status == DmNiStatus.NOT_ACTIVE && DmUserHandleManager.Instance.RemoteUserList.Count == 0)
                {
                    Transition(StateID.AllStarted, StateTransitionCause.LanConnected, null);
                    return;
                }
            }
            if (type == DmNiType.MOBILE && status == DmNiStatus.STARTED)
            {
                Transition(StateID.Failed, StateTransitionCause.StartHotspotFailed, null);
            }
        }

        public override void Exit(StateTransitionCause cause, object var = null)
        {
            // EngineStop and UserJoinWlan stop the hotspot asynchronously, and any cause not
            // listed stops it synchronously. EngineSuspend skips the base exit and the stop and
            // only clears the flag; NetworkRepair runs the base exit without stopping the hotspot.
            if (cause == StateTransitionCause.EngineStop)
            {
                base.Exit(cause, var);
                NetworkManager.Instance.StopHotSpotGroupAsync();
                Engine.Instance.IsHotspotStarted = false;
            }else if(cause == StateTransitionCause.EngineSuspend)
            {
                Engine.Instance.IsHotspotStarted = false;
            }else if(cause == StateTransitionCause.LanConnected)
            {
            }else if(cause == StateTransitionCause.UserJoinWlan)
            {
                base.Exit(cause, var);
                NetworkManager.Instance.StopHotSpotGroupAsync();
                Engine.Instance.IsHotspotStarted = false;
            }
            else if(cause == StateTransitionCause.NetworkRepair)
            {
                base.Exit(cause, var);
                Engine.Instance.IsHotspotStarted = false;
            }
            else
            {
                base.Exit(cause, var);
                NetworkManager.Instance.StopHotSpotGroupSync();
                Engine.Instance.IsHotspotStarted = false;
            }
        }

        public override void Entry(StateTransitionCause cause, object var)
        {
            // Entry from AllStarted with LanDisconnected keeps the running group and does not
            // restart the timer.
            if(cause == StateTransitionCause.LanDisconnected)
            {
            }else
            {
                base.Entry(cause, var);
                DmUserHandleManager.Instance.HotspotMeType = DmUserHandle.MEMBER_TYPE.CREATOR;
                Engine.Instance.IsHotspotStarted = true;
            }
        }
    }
}
