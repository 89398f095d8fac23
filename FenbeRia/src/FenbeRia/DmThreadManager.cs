/*
 * Keeps threads by name in a dictionary behind one shared static instance, so they can later be
 * aborted one at a time or all together. Each add first drops entries for threads that have
 * already finished. A blank name is replaced with "DmThread-" plus a running counter, which both
 * add overloads share.
 */
using System.Collections.Generic;
using System.Threading;

namespace FenbeRia
{
    public class DmThreadManager
    {
        //singleton instance of the class
        static DmThreadManager instance = new DmThreadManager();
        public static DmThreadManager Instance { get { return instance; } }
        Dictionary<string, Thread> threadMap = new Dictionary<string, Thread>();
        int count = 0;
        public DmThreadManager()
        {

        }


        /// <summary>
        /// A null or empty name takes the next counter value: with count at 3, the thread is stored
        /// as "DmThread-3" and count becomes 4. A name already in the map makes Dictionary.Add
        /// throw.
        /// </summary>
        public void AddToManager(string name, System.Threading.Thread t)
        {
            if (name == null || name == "")
            {
                name = "DmThread-" + count;
                count++;

            }
            List<string> deadThreads = new List<string>();
            Thread xt;
            foreach (string key in threadMap.Keys) //clean dictionary of dead thread
            {
                xt = threadMap[key];
                // Only threads that were started and have since ended are pruned. A thread not yet
                // started also reports IsAlive as false, so the Unstarted check keeps it.
                if(xt.IsAlive==false && (xt.ThreadState & ThreadState.Unstarted) == 0)
                    deadThreads.Add(key);
            }

            // Removal runs in a second loop because a Dictionary cannot be changed while its keys
            // are being enumerated.
            foreach (string key in deadThreads)
                threadMap.Remove(key);
            threadMap.Add(name, t);
        }

        public void AddToManager(System.Threading.Thread t)
        {
            if (t.Name == null || t.Name == "")
            {
                t.Name = "DmThread-" + count;
                count++;

            }
            AddToManager(t.Name, t);
        }

        /// <summary>
        /// The entry stays in the map after the abort and is pruned by a later AddToManager once
        /// the thread has ended.
        /// </summary>
        public void KillThread(string key)
        {
            Thread t;
            if (threadMap.TryGetValue(key, out t))
            {
                if (t.IsAlive) 
                    t.Abort();
            }
        }
        public void KillAll()
        {
            Thread xThread;
            foreach (string key in threadMap.Keys)
            {
                xThread = threadMap[key];
                if (xThread.IsAlive)
                    xThread.Abort();
            }

            threadMap.Clear();
        }
    }
}
