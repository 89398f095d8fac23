using System.Threading;

namespace FenbeRia
{
    /// <summary>
    /// Hands out the transaction ids of LAN packets (singleton, thread-safe).
    /// </summary>
    public class DmTransctionIdManager
    {
        private static readonly DmTransctionIdManager instance = new DmTransctionIdManager();

        private int lastId = 0;

        public static DmTransctionIdManager Instance
        {
            get { return instance; }
        }

        public int GetNextTransactionId()
        {
            return Interlocked.Increment(ref lastId);
        }
    }
}
