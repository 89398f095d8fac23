/*
 * Queues network events and passes them, one at a time, to handlers registered on a second
 * background worker. A dispatch worker, started by Start, loops on a wait handle that each enqueue
 * signals. The queue is shared under one lock. If no event arrives for a long stretch, the loop
 * checks whether a named client process is still running; if it is not, the loop closes through
 * IcsController and ends. Events are queued only while the dispatcher is running.
 */
namespace SolriTor
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Threading;

    class MessageProcessor
    {
        private BackgroundWorker messageDispatchThread = new BackgroundWorker();

        private Queue<NetworkEventArgs> eventQueue = new Queue<NetworkEventArgs>();

        private AutoResetEvent eventNotifier = new AutoResetEvent(false);

        /// <summary>
        /// Handle event.
        /// </summary>

        private BackgroundWorker eventHandleThread = new BackgroundWorker();

        /// <summary>
        /// Handle event lock.
        /// </summary>

        private object eventLock = new object();

        /// <summary>
        /// Private constructor, force singleton
        /// </summary>
        private MessageProcessor()
        {
            messageDispatchThread.DoWork += MessageDispatcher;
        }

        private static MessageProcessor _instance = null;
        public static MessageProcessor Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new MessageProcessor();
                }
                return _instance;
            }
        }

        /// <summary>
        /// start dispatch message.
        /// </summary>
        public void Start()
        {
            if (!messageDispatchThread.IsBusy)
            {
                messageDispatchThread.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Every registered handler runs for each dispatched event and gets it through
        /// DoWorkEventArgs.Argument.
        /// </summary>
        public void RegHandler(DoWorkEventHandler handler)
        {
            eventHandleThread.DoWork += handler;
        }

        private void Enqueue(NetworkEventArgs e)
        {
            lock (eventLock)
            {
                // Events that arrive while the dispatch worker is not running are dropped rather
                // than kept for later.
                if (messageDispatchThread.IsBusy)
                {
                    eventQueue.Enqueue(e);
                    eventNotifier.Set();
                }
            }
        }

        private bool Dequeue(out NetworkEventArgs e)
        {
            // The NONE placeholder fills the out value when the queue is empty and false is
            // returned.
            e = new NetworkEventArgs(Guid.Empty, NetworkEvent.NONE);
            lock (eventLock)
            {
                if (eventQueue.Count > 0)
                {
                    e = eventQueue.Dequeue();
                    return true;
                }
            }
            return false;
        }
        private bool IsClientRunning()
        {
            const string processName = "Raltero";
            Process[] processes = Process.GetProcessesByName(processName);
            if (processes.Length < 1)
                return false;
            else
                return true;
        }
        private void MessageDispatcher(object sender, DoWorkEventArgs e)
        {
            int cnt = 0;
            while (true)
            {
                try
                {
                    // Each 300 ms timeout increments cnt, and a signal resets it. After 1001
                    // consecutive timeouts, about 300 seconds, the process check runs; if the
                    // client is still alive, cnt resets and waiting resumes.
                    if (!eventNotifier.WaitOne(300))
                    {
                        cnt++;
                        if (cnt > 1000)
                        {
                            Logger.Instance.Error("client detect timeout");
                            if (IsClientRunning())
                            {
                                cnt = 0;
                            }
                            else
                            {
                                IcsController.Instance.CloseIcs();
                                Logger.Instance.Error("client abnormal exit");
                                break;
                            }
                        }
                    }
                    else
                    {
                        cnt = 0;
                    }
                    // Only one event is handled at a time. While the handler worker is busy, the
                    // event stays queued and is retried on the next signal or 300 ms timeout.
                    if (eventHandleThread.IsBusy) continue;
                    NetworkEventArgs evt;
                    if (Dequeue(out evt))
                    {
                        eventHandleThread.RunWorkerAsync(evt);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and the loop keeps running instead of ending the
                    // worker.
                    Logger.Instance.Info("client monitor abnormal: " + ex.ToString());
                }
            }
        }
    }
}
