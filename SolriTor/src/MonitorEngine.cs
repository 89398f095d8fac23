/*
 * Keeps one shared engine that switches network event monitoring on and off, calling the network
 * event manager's monitor only when its own started flag actually changes. A worker loop can also
 * start monitoring and then block on the manager's event, waking once per handled network event,
 * until its background worker is cancelled.
 */
using System.ComponentModel;
using NETCONLib;

namespace SolriTor
{
    class MonitorEngine
    {
        private BackgroundWorker DetectWorker;

        private static MonitorEngine monitor = new MonitorEngine();
        public static MonitorEngine Instance
        {
            get
            {
                return monitor;
            }
        }

        protected MonitorEngine()
        {

        }
        /// <summary>
        /// Guards against starting the monitor twice, and makes Stop on an engine that is not
        /// started do nothing.
        /// </summary>
        bool bStarted = false;
        public bool Start()
        {
            if (!bStarted)
            {
                NetworkEventManager.Instance.StartMointor();
            }
            bStarted = true;

            return true;
        }

        public bool Stop()
        {
            if (bStarted)
            {
                NetworkEventManager.Instance.StopMonitor();
            }
            bStarted = false;
            return true;
        }

        /// <summary>
        /// Each WaitOne returns after one network event has been handled. Cancellation is checked
        /// only after a wakeup, so a cancel request takes effect once the next event arrives.
        /// </summary>
        void DetectLooper(object sender, DoWorkEventArgs e)
        {
            Logger.Instance.Info("DetectLooper start");
            BackgroundWorker bgWorker = sender as BackgroundWorker;
            NetworkEventManager.Instance.StartMointor();
            do
            {
                NetworkEventManager.Instance.Notifer.WaitOne();
                if (bgWorker.CancellationPending == true)
                {
                    NetworkEventManager.Instance.Notifer.Reset();
                    break;
                }
                NetworkEventManager.Instance.Notifer.Reset();


            } while (!bgWorker.CancellationPending);
            Logger.Instance.Info("DetectLooper end");
        }


    }
}
