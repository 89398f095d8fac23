using FenbeRia;

namespace PrileVan
{
    /// <summary>
    /// Hosting a LAN group; unlike HotSpotStarted there is no hotspot to stop on exit.
    /// </summary>
    public class StateWlanStarted : StateGroupStarted
    {
        public StateWlanStarted(IStateContext stateContext)
            : base(StateID.WlanStarted, stateContext)
        {
        }

        protected override void Worker_DoWork(StateTransitionCause cause, object var)
        {
            Context.Update("Wlan started");
        }

        public override void Entry(StateTransitionCause cause, object var)
        {
            base.Entry(cause, var);
            DmUserHandleManager.Instance.HotspotMeType = DmUserHandle.MEMBER_TYPE.CREATOR;
        }
    }
}
