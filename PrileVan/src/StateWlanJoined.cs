/*
 * Member state of a joined LAN group; its own entry work is only setting the status line.
 */
using FenbeRia;

namespace PrileVan
{
    public class StateWlanJoined : StateGroupJoined
    {
        public StateWlanJoined(IStateContext stateContext) : base(StateID.WlanJoined, stateContext)
        {
        }

        protected override void Worker_DoWork(StateTransitionCause cause, object @var)
        {
            // Update UI
            Context.Update("Wlan joined");
        }
    }
}
