/*
 * Runs the hotspot start on the state's worker and stores the numeric result on the engine. It
 * then picks the next state from that result: zero moves to AllStarted with the state's Cause, one
 * moves to Failed as a hotspot timeout, and every other value returns to WlanReady with an
 * EngineStart cause.
 */
using System.Windows.Threading;
using FenbeRia;

namespace PrileVan
{
    /// <summary>
    /// 热点启动中
    /// </summary>
    public class StateAllStarting : StateHotSpotStarting
    {
        public StateAllStarting(IStateContext context)
            : base(StateID.AllStarting, context)
        {
        }

        protected override void Worker_DoWork(StateTransitionCause cause, object var)
        {
            // StartHotspot comes from the StateHotSpotStarting base. The result is stored on
            // Engine.Instance before any transition is made, so it is already readable when the
            // next state is entered.
            int result = StartHotspot();
            Engine.Instance.StartHotspotResult = result;
            Logger.Instance.Info("start hotspot result:" + result);

            if (result == 0)
            {
                Transition(StateID.AllStarted, Cause);
            }
            else if (result == 1)
            {
                //超时
                Transition(StateID.Failed, StateTransitionCause.StartHotspotTimeout);
            }
            else if (result == 4)
            {
                Transition(StateID.WlanReady, StateTransitionCause.EngineStart);
            }
            else if (result == 6)
            {
                Transition(StateID.WlanReady, StateTransitionCause.EngineStart);
            }
            else
            {
                Transition(StateID.WlanReady, StateTransitionCause.EngineStart);
            }
        }
    }
}
