using FenbeRia;

namespace PrileVan
{
    /// <summary>
    /// Starting a LAN group: no hosted network, only the WLAN listener is needed.
    /// </summary>
    public class StateWlanStarting : State
    {
        public StateWlanStarting(IStateContext stateContext)
            : base(StateID.WlanStarting, stateContext)
        {
        }

        protected override void Worker_DoWork(StateTransitionCause cause, object var)
        {
            Context.Update("Wlan starting...");
            if (WlanManager.Instance.WlanListenerRunning)
            {
                Transition(StateID.WlanStarted, this.Cause);
            }
            else
            {
                Transition(StateID.Failed, StateTransitionCause.StartWlanFailed);
            }
        }
    }
}
