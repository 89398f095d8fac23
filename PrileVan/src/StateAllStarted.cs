/*
 * Extends the hotspot-started state for the AllStarted engine state. It forwards WLAN invites to
 * the UI interaction delegate, and on network-interface events or entry it either stays or moves
 * to HotSpotStarted, Idle or WlanReady. Entry caused by LanConnected skips the base entry and only
 * checks the WLAN listener and the ICS auto-start setting. Exit caused by LanDisconnected skips
 * the base exit and only reports an ICS state.
 */
using System;
using FenbeRia;

namespace PrileVan
{
    public class StateAllStarted : StateHotSpotStarted
    {
        public StateAllStarted(IStateContext context) :
            base(StateID.AllStarted, context)
        {
        }

        public override void HandleMessage(StateMessage message, object var)
        {

            switch (message)
            {
                // Only WLAN invites are handled here, and only when a UI delegate is registered;
                // with no delegate the invite is dropped rather than passed to the base handler.
                case StateMessage.WlanInviteReceived:
                    if (Engine.Instance.OnInteractDelegate != null)
                    {
                        Engine.Instance.OnInteractDelegate(message, var);
                    }
                    break;
                default:
                    base.HandleMessage(message, var);
                    break;

            }

        }

        public override void HandleNiEvent(DmNiType type, DmNiStatus status, object var)
        {
            // A WLAN STARTED event sends the engine to Idle whatever the Wi-Fi and Ethernet status
            // is.
            if (type == DmNiType.WLAN && status == DmNiStatus.STARTED)
            {
                Transition(StateID.Idle, StateTransitionCause.EngineStart, null);
                return;
            }

            DmNiEventManager niManager = Context.GetNiManager();
            // This moves to HotSpotStarted with the LanDisconnected cause. This state's Exit then
            // skips the base exit and HotSpotStarted's Entry does nothing, so the group timer and
            // user list are left as they are.
            if (niManager.WifiStatus != DmNiStatus.NOT_ACTIVE && niManager.EthernetStatus != DmNiStatus.NOT_ACTIVE)
            {
                Transition(StateID.HotSpotStarted, StateTransitionCause.LanDisconnected, null);
            }
            else
            {
                // In the other case only a MOBILE STARTED event moves to WlanReady; every other
                // event is ignored.
                if(type == DmNiType.MOBILE)
                {
                    if(status == DmNiStatus.STARTED) {
                        Transition(StateID.WlanReady, StateTransitionCause.StartHotspotFailed, null);
                    }
                }
            }

        }

        public override void Entry(StateTransitionCause cause, object var)
        {
            // LanConnected is the cause StateHotSpotStarted.HandleNiEvent uses to come here, so
            // the base entry (timer start, request clearing, creator marking) is skipped.
            if (cause == StateTransitionCause.LanConnected)
            {
                bool listenerRunning = WlanManager.Instance.WlanListenerRunning;
                if (!listenerRunning)
                {
                    Transition(StateID.HotSpotStarted, StateTransitionCause.LanDisconnected);
                }
                else
                {
                    // ICS is switched on only when the INI value is exactly "Y"; the comparison is
                    // case-sensitive.
                    if (IniFile.Instance.GetAutoStartICS().Equals("Y"))
                    {
                        NetworkManager.Instance.IcsSwitch = true;
                    }
                }
            }
            else
            {
                // Any other cause runs the full base entry first, then still falls back to
                // HotSpotStarted if the WLAN listener is not running.
                base.Entry(cause, var);
                bool listenerRunning = WlanManager.Instance.WlanListenerRunning;
                if (!listenerRunning)
                {
                    Logger.Instance.Info("wlan not listen");
                    Transition(StateID.HotSpotStarted, StateTransitionCause.LanDisconnected);
                }
            }
        }

        public override void Exit(StateTransitionCause cause, object var = null)
        {
            // Leaving with LanDisconnected skips every base exit, so the timer is not stopped, no
            // logout is broadcast and users are not cleared; only the ICS state is reported.
            if (cause == StateTransitionCause.LanDisconnected)
            {
                NetworkManager.Instance.NotifyIcsState(5);
            }
            else
            {
                base.Exit(cause, var);
            }
        }
    }
}
