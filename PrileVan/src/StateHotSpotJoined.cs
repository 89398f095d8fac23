/*
 * Hotspot-joined state: its worker only sets the connection status text, and leaving it runs the
 * base exit, then synchronously restores the recovered connection status.
 */
using FenbeRia;

namespace PrileVan
{
    public class StateHotSpotJoined : StateGroupJoined
    {
        public StateHotSpotJoined(IStateContext stateContext) : base(StateID.HotSpotJoined, stateContext)
        {
            // Do nothing
        }

        public override void Exit(StateTransitionCause cause, object @var = null)
        {
            base.Exit(cause, @var);
            RecoveryPoint.Instance.RecoverConnectionStatusSync();
        }

        protected override void Worker_DoWork(StateTransitionCause cause, object @var)
        {
            // Update UI        
            Context.Update("HotSpot joined");
        }
    }
}
