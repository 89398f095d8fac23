/*
 * Runs state work on one shared background thread. Entry stores a state's cause and argument, puts
 * the state on a static queue and releases a semaphore. The thread waits on that semaphore, takes
 * one queued state per release and calls its Worker_DoWork, logging any exception so the loop
 * keeps going. Exit only raises the Cancel flag. Transitions are passed to the IStateContext, and
 * UI commands go through an overridable check, a pre-step and a post-step.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using FenbeRia;

namespace PrileVan {
    public class State {

        public StateID ID { get; set; }
        protected StateTransitionCause Cause { get; set; }
        protected object Var { get; set; }
        public IStateContext Context { get; set; }

        /// <summary>
        /// Cleared by Entry and set by Exit; the base class never reads it, so a subclass's
        /// Worker_DoWork must poll it to stop early.
        /// </summary>
        protected bool Cancel = false;

        private static Queue<State> stateQueue = null;
        private static Semaphore stateSem = null;
        private static Thread stateThread = null;
        private static bool threadCancel = true;

        /// <summary>
        /// The thread is created here but not started, so queued states wait until Start runs; a
        /// Thread object can be started only once.
        /// </summary>
        static State() {
            stateQueue = new Queue<State>();
            // An initial count of 0 makes the worker block until the first Release; each Entry and
            // each Stop adds one count.
            stateSem = new Semaphore(0, int.MaxValue);
            stateThread = new Thread(StateThreadProc);
            stateThread.Name = "StateTransitionThread";
        }

        public static void Start() {
            threadCancel = false;
            stateThread.Start();
        }

        /// <summary>
        /// The Release wakes a thread blocked in WaitOne so it can see the flag; if states are
        /// still queued, it runs at most one more before leaving the loop.
        /// </summary>
        public static void Stop() {
            threadCancel = true;
            stateSem.Release();
        }

        private static void StateThreadProc() {
            Logger.Instance.Info("StateThreadProc() start");
            while (true) {
                if (threadCancel) {
                    break;
                }
                State state = null;
                stateSem.WaitOne();
                lock (stateQueue) {
                    // The count check covers a wake-up from Stop when nothing is queued.
                    if (stateQueue.Count > 0) {
                        state = stateQueue.Dequeue();
                    }
                }
                if (state != null) {
                    try {
                        // Cause and Var are read only now, so a second Entry on the same instance
                        // before this point replaces the values passed to the first.
                        state.Worker_DoWork(state.Cause, state.Var);
                    } catch (Exception e) {
                        Logger.Instance.Error(e.Message);
                        Logger.Instance.Error(e.StackTrace);
                    }
                }
            }
            Logger.Instance.Info("StateThreadProc() end");
        }

        public State(StateID stateId, IStateContext stateContext) {
            this.ID = stateId;
            this.Context = stateContext;
        }

        public virtual void HandleMessage(StateMessage message, object var) {
        }

        public virtual void HandleNiEvent(DmNiType type, DmNiStatus status, object var) {
        }

        public virtual void Entry(StateTransitionCause cause, object var = null) {
            this.Cause = cause;
            this.Var = var;
            this.Cancel = false;

            lock (stateQueue) {
                stateQueue.Enqueue(this);
            }

            stateSem.Release();
        }

        public virtual void Exit(StateTransitionCause cause, object var = null) {
            this.Cancel = true;
        }

        public virtual void Transition(StateID to, StateTransitionCause reason, Object var = null) {
            if (Context != null) {
                Context.Transition(to, reason, var);
            }
        }

        protected virtual void Worker_DoWork(StateTransitionCause cause, object var) {
        }

        /// <summary>
        /// The command runs on the caller's thread, not the state thread, and only if CanExecute
        /// allows it; the base version allows every command.
        /// </summary>
        public virtual void Execute(UICmd cmd) {
            if (CanExecute(cmd)) {
                PreExecute(cmd);
                cmd.Execute();
                PostExecute(cmd);
            }
        }

        public virtual void PreExecute(UICmd cmd) {
        }

        public virtual void PostExecute(UICmd cmd) {
        }

        public virtual bool CanExecute(UICmd cmd) {
            return true;
        }
    }
}
