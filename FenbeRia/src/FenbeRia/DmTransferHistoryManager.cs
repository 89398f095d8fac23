/*
 * Keeps one shared, observable list of transfer records that the process loads from SQLite once,
 * when the singleton is first built. Each loaded record's end event is wired to
 * DmTransferManager.Instance.TaskEnd. Callers add, remove, snapshot or search records under a lock
 * on the list. They choose whether to raise a change notification for the list property.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace FenbeRia
{
    /// <summary>
    /// The transfer records of this session and of earlier ones, newest first. On creation it makes
    /// sure the history table exists and reads its rows back.
    /// </summary>
    public sealed class DmTransferHistoryManager : INotifyPropertyChanged
    {
        #region PropertyChangedEventHandler
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string property)
        {
            // With no subscribers nothing is raised.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
        #endregion

        /// <summary>
        /// The static initializer runs once, so the table check and row load happen once per
        /// process.
        /// </summary>
        private static readonly DmTransferHistoryManager instance = new DmTransferHistoryManager();

        private MTObservableCollection<DmTransferHistory> transferHistoryList = new MTObservableCollection<DmTransferHistory>();
        public MTObservableCollection<DmTransferHistory> TransferHistoryList
        {
            get { return transferHistoryList; }
        }

        public static DmTransferHistoryManager Instance
        {
            get { return instance; }
        }

        private DmTransferHistoryManager()
        {
            try
            {
                SQLiteDBHelper.Instance.CreateTransHistoryTable();
                // Rows are appended in the order the query returns them.
                using (var reader = SQLiteDBHelper.Instance.ExecuteReader(SQLiteDBHelper.SELECT_ALL_TRANSFER, null))
                {
                    while (reader.Read())
                    {
                        DmTransferHistory history = SQLiteDBHelper.Instance.ReadTransfer(reader);
                        // Loaded records report their completion to the transfer manager.
                        history.TransferEnd += new DmTransferHistory.TransferCompleteDelegate(DmTransferManager.Instance.TaskEnd);
                        transferHistoryList.Add(history);
                    }
                }
            }
            catch (Exception e)
            {
                // Loading stops at the first exception, but rows already read stay in the list and
                // the singleton still exists.
                Logger.Instance.Error("Failed to load transfer history: " + e.Message);
            }
        }

        public void NotifyDataSetChanged()
        {
            NotifyPropertyChanged("TransferHistoryList");
        }

        public void AddHistory(DmTransferHistory history, bool notify)
        {
            lock (transferHistoryList)
            {
                // Index 0 puts a new record ahead of every loaded one.
                transferHistoryList.Insert(0, history);
            }
            // Passing false lets a caller batch several changes and then call NotifyDataSetChanged
            // once.
            if (notify)
            {
                NotifyDataSetChanged();
            }
        }

        public void DeleteHistory(DmTransferHistory history, bool notify)
        {
            lock (transferHistoryList)
            {
                // Removing a record that is not in the list changes nothing, though notify still
                // fires when asked.
                transferHistoryList.Remove(history);
            }
            if (notify)
            {
                NotifyDataSetChanged();
            }
        }

        public DmTransferHistory[] GetAllTransferHistory()
        {
            lock (transferHistoryList)
            {
                // The array is a snapshot of references, so callers can iterate it while the list
                // changes.
                return transferHistoryList.ToArray();
            }
        }

        /// <summary>
        /// Finds the unfinished record of the transfer that device knows by key.
        /// </summary>
        public bool FindRunningHistory(string deviceId, string key, out DmTransferHistory history)
        {
            lock (transferHistoryList)
            {
                // Only Success is excluded, so a failed or stopped record also matches. When
                // several match, the earliest in the list wins, which is the most recently
                // inserted one.
                history = transferHistoryList.FirstOrDefault(h => h.RemoteDeviceId == deviceId && h.Key == key && h.Status != TransferStatus.Success);
            }
            return history != null;
        }
    }
}
