/*
 * Failure state with no background work. It forwards WLAN invitations to the engine's interaction
 * callback when one is set, and leaves for Idle on any network-interface event except WlanLost.
 */
using System.Windows.Threading;
using FenbeRia;

namespace PrileVan
{
    public class StateFailed : State
    {
        public StateFailed(IStateContext stateContext)
            : base(StateID.Failed, stateContext)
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


        protected override void Worker_DoWork(StateTransitionCause cause, object var)
        {
        }

        /// <summary>
        /// A WlanLost event keeps the state in Failed. Any other interface type restarts from Idle
        /// whatever its status, even one that is not NORMAL.
        /// </summary>
        public override void HandleNiEvent(DmNiType type, DmNiStatus status, object var)
        {
            DmNiEventManager niManager = Context.GetNiManager();
            if (type == DmNiType.WlanLost)
            {
                return;
            }
            else
            {
                Transition(StateID.Idle, StateTransitionCause.EngineStart);
            }
        }
    }
}
