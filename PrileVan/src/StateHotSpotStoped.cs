/*
 * State for a stopped hotspot that does not stay: on entry it moves straight on to PreStarting,
 * giving LanDisconnected as the cause. Its Exit override skips the base exit logic whenever the
 * cause is LanDisconnected, which is the cause Entry itself passes. PreExecute and PostExecute
 * ignore UI commands.
 */
using System.Windows;

namespace PrileVan
{
    class StateHotSpotStoped : State
    {
        public StateHotSpotStoped(IStateContext stateContext)
            : base(StateID.HotSpotStoped, stateContext)
        {
        }
        public StateHotSpotStoped(StateID id, IStateContext stateContext)
            : base(id, stateContext)
        {
        }

        /// <summary>
        /// Only posts a status message; no stopping work is done in this state.
        /// </summary>
        protected override void Worker_DoWork(StateTransitionCause cause, object var)
        {
            Context.Update("HotSpot stopped...");
        }

        public override void PreExecute(UICmd cmd) { }

        public override void PostExecute(UICmd cmd) { }

        public override void Exit(StateTransitionCause cause, object var = null)
        {
            if (cause == StateTransitionCause.LanDisconnected)
                return;
            base.Exit(cause, var);
        }

        public override void Entry(StateTransitionCause cause, object var)
        {
            // Cause and var are ignored, so every entry leads to PreStarting, whatever the reason
            // for arriving here.
            Transition(StateID.PreStarting, StateTransitionCause.LanDisconnected, null);
        }
    }
}
