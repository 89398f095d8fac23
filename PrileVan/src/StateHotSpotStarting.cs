/*
 * Transient engine state that starts the hotspot on its worker and moves to the next state by the
 * result code. StartHotspot returns early when IsOpponentRunning is true, makes sure the WMI
 * service and Solri Tor are running, and then asks NetworkManager to start the hotspot.
 */
using FenbeRia;

namespace PrileVan
{
    public class StateHotSpotStarting : State
    {
        public StateHotSpotStarting(IStateContext stateContext) :
            base(StateID.HotSpotStarting, stateContext)
        {
        }

        public StateHotSpotStarting(StateID id, IStateContext stateContext) :
            base(id, stateContext)
        {
        }

        /// <summary>
        /// Codes 6 and 5 come from the checks here; any other value is whatever
        /// NetworkManager.StartHotspot returns.
        /// </summary>
        protected virtual int StartHotspot()
        {
            if (Utilities.IsOpponentRunning())
            {
                return 6;
            }

            Utilities.StartWmiService();
            
            bool solriTorRunning = Utilities.IsSolriTorRunning();
            if (!solriTorRunning)
            {
               if(!Utilities.StartSolriTor()) {
                   return 5;
               }
            }

            return NetworkManager.Instance.StartHotspot();
        }

        protected override void Worker_DoWork(StateTransitionCause cause, object var)
        {
            Context.Update("HotSpot starting...");
            int result = StartHotspot();
            // The raw code is stored on the engine before the transition. 0 goes to HotSpotStarted
            // with the original cause, 1 to Failed as a timeout, 7 to WlanReady, and every other
            // code, including 5 and 6 from StartHotspot, to Failed.
            Engine.Instance.StartHotspotResult = result;
            if (result == 0)
            {
                Transition(StateID.HotSpotStarted, this.Cause);
            }
            else if (result == 1)
            {
                Transition(StateID.Failed, StateTransitionCause.StartHotspotTimeout);
            }
            else if (result == 7)
            {
                Transition(StateID.WlanReady, StateTransitionCause.DriverStartHotspotFailed);
            }
            else
            {
                Transition(StateID.Failed, StateTransitionCause.StartHotspotFailed);
            }
            
        }

        

        /// <summary>
        /// Unlike StateGroupStarted.PreExecute, no host flag is added to commands while the hotspot
        /// is starting.
        /// </summary>
        public override void PreExecute(UICmd cmd)
        {
            // do nothing
        }

        public override void PostExecute(UICmd cmd)
        {
            // do nothing
        }
    }
}
