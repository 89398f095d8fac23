/*
 * Stopping state: its worker reports progress, tries to stop the hotspot, closes the
 * DmNiEventManager instance and then moves to PreStarting, passing on the state's own Cause.
 * StopHotspot's integer result is discarded, so a refused or failed stop still ends in
 * PreStarting.
 */
using System;
using System.Windows;
using FenbeRia;
using TransCmd;

namespace PrileVan
{
    class StateHotSpotStoping : State
    {
        public StateHotSpotStoping(IStateContext stateContext)
            : base(StateID.HotSpotStoping, stateContext)
        {
        }
        public StateHotSpotStoping(StateID id, IStateContext stateContext)
            : base(id, stateContext)
        {
        }

        protected virtual int StopHotspot(StateTransitionCause cause)
        {
            // An IcsStop cause skips the remote "close window" command, while any other cause
            // sends it. A send failure is only logged, so stopping goes on.
            if(cause != StateTransitionCause.IcsStop)
            {
                try
                {
                    CmdServer.Instance.SendCmdToRemote(8878, TransCmdType.Server, "close window");
                }
                catch (Exception e)
                {
                    loggers.loger.Instance.Error(e.Message);
                }
            }
            try
            {
                // Return codes: 6 when IsOpponentRunning is true, 5 when SolriTor is stopped
                // and cannot be started. Otherwise StopHotspotSync's result is returned.
                if (Utilities.IsOpponentRunning())
                    return 6;
                bool serviceRunning = Utilities.IsServiceRunning("SolriTor");
                if (!serviceRunning && !Utilities.StartService("SolriTor"))
                    return 5;
            }catch(Exception e)
            {
                // If the opponent or service check throws, the error is logged and control falls
                // through to StopHotspotSync rather than returning 5 or 6.
                loggers.loger.Instance.Error(e.Message);
            }
            return NetworkManager.Instance.StopHotspotSync();
        }

        protected override void Worker_DoWork(StateTransitionCause cause, object var)
        {
            Context.Update("HotSpot stopping...");
            StopHotspot(cause);
            DmNiEventManager.Instance.Close();
            Transition(StateID.PreStarting, Cause, null);
        }
    }
}
