using FenbeRia;

namespace PrileVan
{
    /// <summary>
    /// Rest state between two runs: every entry except an engine stop restarts from PreStarting.
    /// </summary>
    public class StateIdle : State
    {
        public StateIdle(IStateContext stateContext)
            : base(StateID.Idle, stateContext)
        {
        }

        protected override void Worker_DoWork(StateTransitionCause cause, object var)
        {
            Context.Update("Idle");
            if (cause != StateTransitionCause.EngineStop)
            {
                Transition(StateID.PreStarting, cause);
            }
        }
    }
}
