/*
 * Ready state: entry clears the shared user list, and its work checks once that the WLAN listener
 * is running, failing if not. WLAN invitations go to the engine's interaction callback when one is
 * set. Interface events send it back to Idle when neither Wi-Fi nor Ethernet is NORMAL, or when a
 * WlanOn event reports Wi-Fi NORMAL or DISCONNECTED.
 */
using System.Windows.Threading;
using FenbeRia;

namespace PrileVan
{
    class StateWlanReady : State
    {
        public StateWlanReady(IStateContext stateContext)
            : base(StateID.WlanReady, stateContext)
        {
        }

        public override void HandleMessage(StateMessage message, object var)
        {
            switch (message)
            {
                case StateMessage.WlanInviteReceived:
                    {
                        if (Engine.Instance.OnInteractDelegate != null)
                        {
                            Engine.Instance.OnInteractDelegate(message, var);
                        }
                    }
                    break;
            }
        }

        public override void HandleNiEvent(DmNiType type, DmNiStatus status, object var)
        {
            DmNiEventManager niManager = Context.GetNiManager();
            // This first check runs on every event, whatever its type. If neither Wi-Fi nor
            // Ethernet is NORMAL, the state restarts from Idle.
            if (niManager.WifiStatus == DmNiStatus.NORMAL ||
                    niManager.EthernetStatus == DmNiStatus.NORMAL)
            {
                ;
            }
            else
            {
                Transition(StateID.Idle, StateTransitionCause.EngineStart);
                return;
            }

            if (type == DmNiType.WlanOn)
            {
                // For example, a WlanOn event with status DISCONNECTED while Ethernet is NORMAL
                // passes the first check and still goes to Idle.
                if (status == DmNiStatus.NORMAL || status == DmNiStatus.DISCONNECTED)
                {
                            Transition(StateID.Idle, StateTransitionCause.EngineStart);
                }
            }
        }

        protected override void Worker_DoWork(StateTransitionCause cause, object var)
        {
            bool bWlanRunning = WlanManager.Instance.WlanListenerRunning;
            if (bWlanRunning == false)
            {
                Transition(StateID.Failed, StateTransitionCause.StartWlanFailed);
            }
        }

        public override void Entry(StateTransitionCause cause, object var)
        {
            DmUserHandleManager.Instance.Clear();
            base.Entry(cause, var);
        }
    }
}
