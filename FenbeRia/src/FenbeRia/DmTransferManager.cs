/*
 * Coordinates file transfers with connected peer devices and downloads from the internet, keeping
 * an in-memory history list, a SQLite table and per-device queues in step. Downloads and receives
 * enter a per-device waiting list. ScheduleTask starts the head of that list on a BackgroundWorker
 * for each connected device whose running slot is free. TaskEnd, raised through each item's
 * TransferEnd event, frees that slot and schedules the next item. User add and remove events from
 * DmUserHandleManager requeue items or mark them DisConnect, and a shared lockObj serializes most
 * of this across caller and worker threads. Helper methods at the end build the JSON objects that
 * describe a local file, a chat photo or a batch folder for a remote peer.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using FenbeRia.Utils;

namespace FenbeRia
{
    /// <summary>
    /// Process-wide singleton whose lock-guarded dictionaries hold the queue state; it implements
    /// INotifyPropertyChanged only to announce DelAllRecordComplete after a bulk delete.
    /// </summary>
    public class DmTransferManager : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name; the null check skips raising when nobody has
        /// subscribed.
        /// </summary>
        private void NotifyPropertyChanged(String property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        /// <summary>
        /// Created eagerly by the static initializer, so the private constructor and its event
        /// subscriptions run once, before Instance is first read.
        /// </summary>
        private static DmTransferManager instance = new DmTransferManager();
        public static DmTransferManager Instance
        {
            get { return instance; }
        }

        private object taskCountLock = new object();
        /// <summary>
        /// Listeners receive a signed change to the running-task count: +1 when a counted task is
        /// added, -1 when it ends successfully or is deleted, and 0 after a bulk delete.
        /// </summary>
        public delegate void RunningTaskCountChangedDelegate(int delta);
        public RunningTaskCountChangedDelegate OnRunningTaskCountChanged { get; set; }

        /// <summary>
        /// One BackgroundWorker per active download or receive, keyed by history Id; TaskEnd
        /// removes the entry, and StopDownloadTask uses it to tell whether a transfer is still
        /// busy.
        /// </summary>
        private Dictionary<long, BackgroundWorker> workers = new Dictionary<long, BackgroundWorker>();
        /// <summary>
        /// Queued items per remote device id; ScheduleTask takes the head of a device's list, so
        /// items start in the order they were appended.
        /// </summary>
        private Dictionary<string, List<DmTransferHistory>> waitingTasks = new Dictionary<string, List<DmTransferHistory>>();
        /// <summary>
        /// The one item currently running per remote device id; a missing key or a null value marks
        /// the slot as free, which is how StopDownloadTask and TaskEnd release it without removing
        /// the key.
        /// </summary>
        private Dictionary<string, DmTransferHistory> runningTasks = new Dictionary<string, DmTransferHistory>();

        /// <summary>
        /// Session counters shared by the whole process; TotalTransferNum rises per inserted
        /// download and falls on some deletes, and TaskEnd resets all three to zero once no history
        /// entry is in an active status.
        /// </summary>
        public static int TotalTransferNum = 0;
        public static int CompleteTransferNum = 0;
        public static int FailedTransferNum = 0;
        /// <summary>
        /// Set by TaskEnd from a scan of every history entry: true while any entry is Running,
        /// InQueue, Idle, Wait or Paused.
        /// </summary>
        public static bool IsFileTaskRunning = false;

        /// <summary>
        /// Guards the dictionaries, the history list updates and the counters; C# lock is reentrant
        /// on one thread, so methods that already hold it can call ScheduleTask, which locks again,
        /// without deadlocking.
        /// </summary>
        private object lockObj = new object();

        /// <summary>
        /// Hooks the user-list events so that a peer connecting resumes its queued transfers and a
        /// peer leaving marks them DisConnect.
        /// </summary>
        private DmTransferManager()
        {
            DmUserHandleManager.Instance.OnRemoteUserAdded += RemoteUserAdded;
            DmUserHandleManager.Instance.OnRemoteUserRemoved += RemoteUserRemoved;
        }

        public void NotifyDataSetChanged()
        {
            DmTransferHistoryManager.Instance.NotifyDataSetChanged();
        }

        /// <summary>
        /// Counts unfinished transfers from the database rather than the in-memory dictionaries, so
        /// the number includes items that are neither queued nor running.
        /// </summary>
        public int GetRunningTaskCount()
        {
            int count = 0;
            lock (lockObj)
            {
                count = SQLiteDBHelper.Instance.GetNoSuccessTaskCount();
            }
            return count;
        }

        /// <summary>
        /// Removes the item from the history list and the database first, then undoes its running
        /// state by type; the count callback and counters move only for unfinished items whose Tag
        /// is 0, matching how they were counted up.
        /// </summary>
        public void DeleteTask(DmTransferHistory item, bool notify = true)
        {
            lock (lockObj)
            {
                DmTransferHistoryManager.Instance.DeleteHistory(item, notify);
                SQLiteDBHelper.Instance.DeleteTransfer(item);

                if (item.TransType == TransferType.ReceiveFile)
                {
                    if (item.Status != TransferStatus.Success)
                    {
                        // Clears this device's running slot, and marks the item Paused if its
                        // worker is still busy.
                        StopDownloadTask(item);
                        if (item.Tag == 0)
                        {
                            OnRunningTaskCountChanged?.Invoke(-1);
                            TotalTransferNum--;
                        }
                        // The freed slot lets the next queued item for this or another device
                        // start straight away.
                        ScheduleTask();
                    }
                }
                else if (item.TransType == TransferType.SendFile)
                {
                    if (item.Status != TransferStatus.Success)
                    {
                        // For an upload only the status changes; nothing is stopped or rescheduled
                        // here.
                        item.Status = TransferStatus.Delete;
                        if (item.Tag == 0)
                        {
                            OnRunningTaskCountChanged?.Invoke(-1);
                        }
                    }
                }
                else if (item.TransType == TransferType.DownloadFromInternet)
                {
                    // Internet downloads are stopped whatever their status; StopDownloadTask
                    // returns early if TaskEnd already removed the worker.
                    StopDownloadTask(item);
                    // A successful download was already taken off the count by TaskEnd.
                    if (item.Tag == 0 && item.Status != TransferStatus.Success)
                    {
                        OnRunningTaskCountChanged?.Invoke(-1);
                    }
                }
            }
        }

        /// <summary>
        /// Same per-type cleanup as DeleteTask, but it touches neither the database row nor any
        /// counter; DeleteAllTask uses it because it drops the whole table and signals the count
        /// afterwards.
        /// </summary>
        private void DeleteTaskWithoutDb(DmTransferHistory item, bool notify = false)
        {
            lock (lockObj)
            {
                DmTransferHistoryManager.Instance.DeleteHistory(item, notify);

                if (item.TransType == TransferType.ReceiveFile)
                {
                    if (item.Status != TransferStatus.Success)
                    {
                        StopDownloadTask(item);
                    }
                }
                else if (item.TransType == TransferType.SendFile)
                {
                    if (item.Status != TransferStatus.Success)
                    {
                        item.Status = TransferStatus.Delete;
                    }
                }
                else if (item.TransType == TransferType.DownloadFromInternet)
                {
                    StopDownloadTask(item);
                }
            }
        }

        /// <summary>
        /// Walks a snapshot of every history entry. For each unfinished entry it tries to send a
        /// transfer message naming the entry's key and path to the remote device, if that device is
        /// still connected, and then removes the entry from memory. Finally the table is dropped
        /// and recreated in one step instead of deleting rows one by one.
        /// </summary>
        public void DeleteAllTask(bool isHost)
        {
            
            lock (lockObj)
            {
                DmTransferHistory[] list = DmTransferHistoryManager.Instance.GetAllTransferHistory();
                for (int i = 0; i < list.Length; i++)
                {
                    // Errors while building or sending a message are logged per entry, so the loop
                    // still reaches DeleteTaskWithoutDb for every item.
                    try
                    {
                        DmTransferMessage message = null;
                        if (list[i].TransType == TransferType.SendFile)
                        {
                            message = new DmTransferMessage(0);
                        }
                        else
                        {
                            message = new DmTransferMessage(1);
                        }
                        message.mMessageId = 2;
                        message.mParam = 7;
                        if (list[i].Status != TransferStatus.Success)
                        {
                            string filePath = list[i].TargetPath;
                            // Backslashes become forward slashes, so a path like C:\Data\a.txt is
                            // sent as C:/Data/a.txt.
                            filePath = filePath.Replace("\\", "/");

                            message.mDeviceId = Utilities.GetImei();
                            message.mKey = list[i].Key;
                            message.mTitle = filePath;
                            
                            DmUserHandle handle = DmUserHandleManager.Instance.FindUserByImei(list[i].RemoteDeviceId);
                            // Disconnected devices are skipped silently; the entry is still
                            // deleted locally.
                            if (handle != null)
                            {
                                NetworkManager.Instance.SendTransferMessage(message.ToJson(), isHost, handle);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error(e.Message);
                    }

                    DeleteTaskWithoutDb(list[i], false);
                }

                SQLiteDBHelper.Instance.DropTransTable();
                // The table is recreated at once so that later InsertTransfer calls have a table
                // to write to.
                SQLiteDBHelper.Instance.CreatHistoryTable();

                // Passes a delta of 0 after the bulk delete, since DeleteTaskWithoutDb adjusted no
                // per-item counts.
                OnRunningTaskCountChanged?.Invoke(0);
                NotifyPropertyChanged("DelAllRecordComplete");
            }
        }

        /// <summary>
        /// Adds a download or receive, or restarts a matching unfinished one, and returns true in
        /// both cases; it returns false only when the database insert fails. A duplicate is matched
        /// by remote device and Key, or, when Key is null or empty, by remote device and FileURL
        /// among unfinished entries.
        /// </summary>
        public bool AddDownloadTask(DmTransferHistory item, bool notify = true)
        {
            lock (lockObj)
            {
                //Check if already has hist for this file
                bool existFlag = false;
                DmTransferHistory histFound = null;

                if (!(item.Key == null || item.Key == ""))
                {
                    // FindRunningHistory decides the match; its out value histFound is used below
                    // only when it reports true.
                    existFlag = DmTransferHistoryManager.Instance.FindRunningHistory(item.RemoteDeviceId, item.Key, out histFound);
                }
                else
                {
                    // Without a key the whole list is scanned; if several unfinished entries share
                    // the URL, the last one wins because the loop does not break.
                    DmTransferHistory[] historys = DmTransferHistoryManager.Instance.GetAllTransferHistory();
                    foreach (DmTransferHistory hist in historys)
                    {
                        if (hist.RemoteDeviceId == item.RemoteDeviceId && hist.FileURL == item.FileURL && hist.Status != TransferStatus.Success)
                        {
                            histFound = hist;
                            existFlag = true;
                        }
                    }
                }

                if (existFlag)
                {
                    // Only stopped entries are restarted: a Failed entry for device A is put back
                    // into A's waiting list and started, while a Running or InQueue duplicate is
                    // left as it is, and the call still returns true.
                    if (histFound.Status == TransferStatus.Failed || histFound.Status == TransferStatus.FatalError || histFound.Status == TransferStatus.Paused)
                    {
                        //Add Transfer again for failed   
                        Logger.Instance.Info("retry the exist transfer: " + histFound.FileName);
                        AddToWaitingQueue(histFound);

                        if (item.TransType == TransferType.DownloadFromInternet)
                        {
                            ActiveDownloadTask(histFound);
                        }
                        else
                        {
                            ScheduleTask();
                        }
                    }
                    else if (histFound.Status == TransferStatus.Running)
                    {
                        Logger.Instance.Info("same file is transferring. " + histFound.FileName);
                    }
                    
                    return true;
                }


                // TaskEnd is hooked before the insert, so the completion of every newly added item
                // reaches this manager.
                item.TransferEnd += new DmTransferHistory.TransferCompleteDelegate(TaskEnd);

                long ret = SQLiteDBHelper.Instance.InsertTransfer(item);
                // A return value of -1 or lower means the insert failed; the item is then neither
                // listed nor queued, and false is returned.
                if (ret > -1)
                {
                    TotalTransferNum++;

                    //translate the backup name cn <-> en
                    try
                    {
                        // Reset first, so any failure in the lookups below, such as a null
                        // BackupFileType or a description array that is too short, leaves an empty
                        // BackupName.
                        item.BackupName = "";
                        // For entries whose TransFileType is 1, the display name is replaced by a
                        // per-language description: photo, video, contacts, sms and app map to
                        // indexes 0, 1, 2, 3 and 4 of the Chinese table when the language flag is
                        // zh-CN, and of the English table otherwise.
                        if (item.BackupFileType.Equals("photo") && item.TransFileType == 1)
                        {
                            if (IniFile.Instance.GetLanguageFlag().Equals("zh-CN"))
                            {
                                item.FileName = RalteroSecureManager.Instance.BackupTypeDescCn[0];
                            }
                            else
                            {
                                item.FileName = RalteroSecureManager.Instance.BackupTypeDescEn[0];
                            }
                        }
                        else if (item.BackupFileType.Equals("contacts") && item.TransFileType == 1)
                        {
                            if (IniFile.Instance.GetLanguageFlag().Equals("zh-CN"))
                            {
                                item.FileName = RalteroSecureManager.Instance.BackupTypeDescCn[2];
                            }
                            else
                            {
                                item.FileName = RalteroSecureManager.Instance.BackupTypeDescEn[2];
                            }
                        }
                        else if (item.BackupFileType.Equals("video") && item.TransFileType == 1)
                        {
                            if (IniFile.Instance.GetLanguageFlag().Equals("zh-CN"))
                            {
                                item.FileName = RalteroSecureManager.Instance.BackupTypeDescCn[1];
                            }
                            else
                            {
                                item.FileName = RalteroSecureManager.Instance.BackupTypeDescEn[1];
                            }
                        }
                        else if (item.BackupFileType.Equals("sms") && item.TransFileType == 1)
                        {
                            if (IniFile.Instance.GetLanguageFlag().Equals("zh-CN"))
                            {
                                item.FileName = RalteroSecureManager.Instance.BackupTypeDescCn[3];
                            }
                            else
                            {
                                item.FileName = RalteroSecureManager.Instance.BackupTypeDescEn[3];
                            }
                        }
                        else if (item.BackupFileType.Equals("app") && item.TransFileType == 1)
                        {
                            if (IniFile.Instance.GetLanguageFlag().Equals("zh-CN"))
                            {
                                item.FileName = RalteroSecureManager.Instance.BackupTypeDescCn[4];
                            }
                            else
                            {
                                item.FileName = RalteroSecureManager.Instance.BackupTypeDescEn[4];
                            }
                        }

                        // When no branch matched, FileName is unchanged, so BackupName simply
                        // copies the file name.
                        item.BackupName = item.FileName;
                    }
                    catch (Exception)
                    {
                        item.BackupName = "";
                    }


                    // Listed, queued and counted only after a successful insert, so the history
                    // list, the database and the count callback agree.
                    DmTransferHistoryManager.Instance.AddHistory(item, notify);

                    AddToWaitingQueue(item);

                    if (item.Tag == 0)
                    {
                        OnRunningTaskCountChanged?.Invoke(1);
                    }

                    // Internet downloads start at once instead of waiting for ScheduleTask, which
                    // only walks the connected peer devices.
                    if (item.TransType == TransferType.DownloadFromInternet)
                    {
                        ActiveDownloadTask(item);
                    }
                    else
                    {
                        ScheduleTask();
                    }

                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Writes the item's current fields to the database without taking lockObj.
        /// </summary>
        public bool UpdateTask(DmTransferHistory item)
        {
            return SQLiteDBHelper.Instance.UpdateTransfer(item);
        }

        /// <summary>
        /// Resumes an existing item. Internet downloads are queued and started directly. Peer
        /// transfers need the remote device to be connected and responsive; otherwise false is
        /// returned and nothing is queued.
        /// </summary>
        public bool StartDownloadTask(DmTransferHistory item)
        {
            lock (lockObj)
            {
                if (item.TransType == TransferType.DownloadFromInternet)
                {
                    AddToWaitingQueue(item);
                    ActiveDownloadTask(item);
                }
                else
                {
                    DmUserHandle user = DmUserHandleManager.Instance.FindUserByImei(item.RemoteDeviceId);

                    if (user == null)
                    {
                        return false;
                    }

                    // With MaxConnInactiveCount 3, a count of 4 refuses the start while a count of
                    // 3 is still accepted, because the test is strictly greater.
                    if (user.ConnInactiveCount > user.MaxConnInactiveCount)
                    {
                        return false;
                    }

                    AddToWaitingQueue(item);
                    ScheduleTask();
                }
            }
            return true;
        }

        /// <summary>
        /// Stopping the network monitor comes after the requeue; RemoteUserRemoved starts it again
        /// once no peers remain.
        /// </summary>
        public void RemoteUserAdded(DmUserHandle handle)
        {
            ScheduleDownloadTaskOnUserAdded(handle);
            NetworkManager.Instance.StopMonitor();
        }

        /// <summary>
        /// Marks the device's unfinished entries DisConnect and empties its waiting list under the
        /// lock, then restarts the network monitor when this was the last connected peer.
        /// </summary>
        public void RemoteUserRemoved(DmUserHandle handle)
        {
            lock (lockObj)
            {
                DisconnectUserTask(handle.UserProfile.Imei);
            }

            if (DmUserHandleManager.Instance.RemoteUserList.Count < 1)
            {
                NetworkManager.Instance.StartMonitor();
            }
        }

        /// <summary>
        /// Every caller holds lockObj. A device's list is created on first use. An item already
        /// present, as judged by List.Contains, keeps its current status, while a new one is set to
        /// InQueue and appended at the tail.
        /// </summary>
        private void AddToWaitingQueue(DmTransferHistory item)
        {
            if (item.RemoteDeviceId == null)
            {
                // A null id cannot key the dictionary, so the item is logged and not queued.
                Logger.Instance.Error("Fatal Error!!! RemoteDeviceId is null");
                return;
            }

            if (!waitingTasks.ContainsKey(item.RemoteDeviceId))
            {
                List<DmTransferHistory> taskList = new List<DmTransferHistory>(8);
                waitingTasks.Add(item.RemoteDeviceId, taskList);
            }

            if (!waitingTasks[item.RemoteDeviceId].Contains(item))
            {
                item.Status = TransferStatus.InQueue;
                waitingTasks[item.RemoteDeviceId].Add(item);
            }
        }

        /// <summary>
        /// Moves an item from its device's waiting list into the running slot and starts
        /// DmHttpClient.DmHttpDownload on a thread-pool worker, with the item as argument. The
        /// device's list must already exist, which each caller ensures by queuing first or by
        /// checking ContainsKey. The worker is stored by Id so that StopDownloadTask and TaskEnd
        /// can find it.
        /// </summary>
        private void ActiveDownloadTask(DmTransferHistory item)
        {
            string imei = item.RemoteDeviceId;
            waitingTasks[imei].Remove(item);
            runningTasks[imei] = item;

            BackgroundWorker worker = null;
            worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(DmHttpClient.DmHttpDownload);
            worker.WorkerSupportsCancellation = true;
            workers[item.Id] = worker;
            worker.RunWorkerAsync(item);
        }

        /// <summary>
        /// For each connected peer whose running slot is free, starts the head of its waiting list;
        /// a device with an item still running is skipped. For example, with A free and waiting on
        /// [x, y] and B running z, only x starts.
        /// </summary>
        public void ScheduleTask()
        {
            lock (lockObj)
            {
                // Copied to an array so that changes to the user list during the loop do not
                // disturb the iteration.
                DmUserHandle[] users = DmUserHandleManager.Instance.RemoteUserList.ToArray();
                foreach (DmUserHandle user in users)
                {
                    string remoteImei = user.UserProfile.Imei;

                    if (!runningTasks.ContainsKey(remoteImei) || runningTasks[remoteImei] == null)
                    {
                        if (waitingTasks.ContainsKey(remoteImei) && waitingTasks[remoteImei] != null && waitingTasks[remoteImei].Count > 0)
                        {
                            DmTransferHistory item = waitingTasks[remoteImei][0];
                            ActiveDownloadTask(item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// On connect, unfinished receives for this device that are not already InQueue are put
        /// back in the queue, and unfinished sends are reset to Wait; scheduling runs after the
        /// lock is released and takes the lock again itself.
        /// </summary>
        private void ScheduleDownloadTaskOnUserAdded(DmUserHandle handle)
        {
            lock (lockObj)
            {
                DmTransferHistory[] historys = DmTransferHistoryManager.Instance.GetAllTransferHistory();

                foreach (DmTransferHistory history in historys)
                {
                    //query the database to get all transfer record and update their status
                    if (history.RemoteDeviceId == handle.UserProfile.Imei)
                    {
                        if (history.TransType == TransferType.ReceiveFile && history.Status != TransferStatus.Success && history.Status != TransferStatus.InQueue)
                        {
                            AddToWaitingQueue(history);
                        }

                        if (history.TransType == TransferType.SendFile && history.Status != TransferStatus.Success && history.Status != TransferStatus.Wait)
                        {
                            history.Status = TransferStatus.Wait;
                        }
                    }
                }
            }

            ScheduleTask();
        }

        /// <summary>
        /// Does nothing for an item that never got a worker. Otherwise the item is marked Paused if
        /// its worker is busy, and the device's running slot is cleared either way, so ScheduleTask
        /// may start another item for that device.
        /// </summary>
        public void StopDownloadTask(DmTransferHistory item)
        {
            BackgroundWorker worker = null;

            if (!workers.TryGetValue(item.Id, out worker))
            {
                return;
            }

            if (worker.IsBusy)
            {
                item.Status = TransferStatus.Paused;
            }
            runningTasks[item.RemoteDeviceId] = null;
        }

        /// <summary>
        /// Applies the StopDownloadTask steps to every running item under the lock; the keys are
        /// copied to an array first because the loop writes into runningTasks.
        /// </summary>
        public void StopAllDownloadTask()
        {
            lock (lockObj)
            {
                string[] imeis = runningTasks.Keys.ToArray();
                foreach (string imei in imeis)
                {
                    DmTransferHistory item = runningTasks[imei];
                    if (item != null)
                    {
                        runningTasks[item.RemoteDeviceId] = null;

                        BackgroundWorker worker = null;

                        if (!workers.TryGetValue(item.Id, out worker))
                        {
                            continue;
                        }

                        if (worker.IsBusy)
                        {
                            item.Status = TransferStatus.Paused;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Runs under lockObj from RemoteUserRemoved. Only non-terminal entries change, and
        /// Success, Failed and FatalError keep their status. The waiting list is emptied but its
        /// key stays, so the next AddToWaitingQueue call for the device reuses it.
        /// </summary>
        private void DisconnectUserTask(string imei)
        {
            Logger.Instance.Info("disconnect the transferring with device " + imei);
            DmTransferHistory[] historys = DmTransferHistoryManager.Instance.GetAllTransferHistory();
            foreach (DmTransferHistory history in historys)
            {
                if (history.RemoteDeviceId == imei)
                {
                    if (history.Status != TransferStatus.Success && history.Status != TransferStatus.Failed && history.Status != TransferStatus.FatalError)
                    {
                        history.Status = TransferStatus.DisConnect;
                    }
                }
            }
            
            if (waitingTasks.ContainsKey(imei))
            {
                waitingTasks[imei].Clear();
            }
        }

        /// <summary>
        /// Like DisconnectUserTask for every device at once, but limited to SendFile and
        /// ReceiveFile entries, so internet downloads keep their status; all waiting lists are
        /// removed.
        /// </summary>
        public void DisconnectAllTask()
        {
            lock (lockObj)
            {
                Logger.Instance.Info("disconnect all transferring");
                DmTransferHistory[] historys = DmTransferHistoryManager.Instance.GetAllTransferHistory();
                foreach (DmTransferHistory history in historys)
                {
                    if (history.TransType == TransferType.SendFile || history.TransType == TransferType.ReceiveFile)
                    {
                        if (history.Status != TransferStatus.Success && history.Status != TransferStatus.Failed && history.Status != TransferStatus.FatalError)
                        {
                            history.Status = TransferStatus.DisConnect;
                        }
                    }
                }
                waitingTasks.Clear();
            }
        }

        public void StopAllInternetTask()
        {
        }

        /// <summary>
        /// Only the status changes; no worker or queue is touched.
        /// </summary>
        public void StopUploadTask(DmTransferHistory history)
        {
            history.Status = TransferStatus.Paused;
        }

        /// <summary>
        /// Sets every SendFile entry to Wait, whatever its current status.
        /// </summary>
        public void StopAllUploadTask()
        {
            lock (lockObj)
            {
                DmTransferHistory[] historys = DmTransferHistoryManager.Instance.GetAllTransferHistory();
                foreach (DmTransferHistory history in historys)
                {
                    if (history.TransType == TransferType.SendFile)
                    {
                        history.Status = TransferStatus.Wait;
                    }
                }
            }
        }

        /// <summary>
        /// Builds an upload entry from a pushed JSON message and records it. If a running entry
        /// with the same device and key exists, true is returned, and the out value is the freshly
        /// parsed object, which is neither stored nor given a TaskEnd handler.
        /// </summary>
        public bool AddUploadRecord(JObject content, out DmTransferHistory history, bool notify = true)
        {
            lock (lockObj)
            {
                history = DmTransferHistory.FromPushMsg(content);
            
                DmTransferHistory histFound = null;

                if (DmTransferHistoryManager.Instance.FindRunningHistory(history.RemoteDeviceId, history.Key, out histFound))
                {
                    Logger.Instance.Debug(string.Format("transfer exists. {0}", history.Key));
                    return true;
                }

                history.TransType = TransferType.SendFile;
                history.TransferEnd += new DmTransferHistory.TransferCompleteDelegate(TaskEnd);

                // A positive size waits for the transfer and counts toward running tasks when Tag
                // is 0; a zero or negative size is finished at once, so a 0-byte file is stored as
                // Success at 100 percent and never counted.
                if (history.TotalBytes > 0)
                {
                    history.Status = TransferStatus.Wait;
                    if (history.Tag == 0)
                    {
                        OnRunningTaskCountChanged?.Invoke(1);
                    }
                }
                else
                {
                    history.Status = TransferStatus.Success;
                    history.Progress = 100;
                }

                long id = SQLiteDBHelper.Instance.InsertTransfer(history);

                // Id is assigned before the check, so on failure the out history carries -1.
                history.Id = id;
                if (id == -1)
                {
                    return false;
                }

                DmTransferHistoryManager.Instance.AddHistory(history, notify);
            }
            
            return true;
        }

        //task should not notify when it success or failed to transfer
        //notify by manager
        public void TaskEnd(DmTransferHistory history)
        {
            // Invoked through the TransferEnd event hooked in AddDownloadTask and AddUploadRecord;
            // the lock serializes it with queue changes made on other threads.
            lock (lockObj)
            {
                // A successful counted item takes one off the running count; CompleteTransferNum
                // only rises when a listener is attached, because both share this condition.
                if (history.Status == TransferStatus.Success && OnRunningTaskCountChanged != null && history.Tag == 0)
                {
                    OnRunningTaskCountChanged(-1);
                    CompleteTransferNum++;
                }

                //update every transfer finished
                if (history.TransType == TransferType.ReceiveFile || history.TransType == TransferType.DownloadFromInternet)
                {
                    // Receives and internet downloads release their worker entry and device slot,
                    // and then the next queued item is started for any device with a free slot.
                    workers.Remove(history.Id);
                    runningTasks[history.RemoteDeviceId] = null;
                    ScheduleTask();      
                }

                // Paused and other intermediate statuses do not trigger NotifyDataSetChanged.
                if (history.Status == TransferStatus.Success || history.Status == TransferStatus.Failed || history.Status == TransferStatus.DisConnect)
                {
                    DmTransferHistoryManager.Instance.NotifyDataSetChanged();
                }

                if (history.Status == TransferStatus.Failed)
                {
                    FailedTransferNum++;
                }

                // The scan works on a snapshot copied into a list. If any entry is still Running,
                // InQueue, Idle, Wait or Paused, the method returns with the counters untouched;
                // otherwise all three are reset. For example, a total of 3 with 2 complete and 1
                // failed becomes 0, 0 and 0 when the last of them ends.
                DmTransferHistory[] historys = DmTransferHistoryManager.Instance.GetAllTransferHistory();
                List<DmTransferHistory> histories = new List<DmTransferHistory>();
                histories.AddRange(historys);

                foreach (DmTransferHistory hist in histories)
                {
                    if (hist.Status == TransferStatus.Running || hist.Status == TransferStatus.InQueue || hist.Status == TransferStatus.Idle || hist.Status == TransferStatus.Wait || hist.Status == TransferStatus.Paused)
                    {
                        IsFileTaskRunning = true;
                        return;
                    }
                }

                IsFileTaskRunning = false;

                TotalTransferNum = 0;
                CompleteTransferNum = 0;
                FailedTransferNum = 0;
            }
        }

        /// <summary>
        /// Chooses a category from the name. Any name ending in .apk, in any letter case, is an
        /// app; otherwise the MIME type from Utilities.GetMimeTypeByName is matched by prefix, so
        /// video/mp4 gives the video category. Anything unmatched falls back to the folder
        /// category.
        /// </summary>
        public static string GetRalteroCategoryByName(String file)
        {
            if (file.EndsWith(".apk", true, null))
            {
                return DmTransferConsts.LocalFileCategoryApp;
            }

            string type = Utilities.GetMimeTypeByName(file);
            
            if (type.StartsWith("audio"))
            {
                return DmTransferConsts.LocalFileCategoryAudio;
            }
            else if (type.StartsWith("video"))
            {
                return DmTransferConsts.LocalFileCategoryVideo;
            }
            else if (type.StartsWith("image"))
            {
                return DmTransferConsts.LocalFileCategoryImage;
            }
            else if (type.StartsWith("contacts"))
            {
                return DmTransferConsts.LocalFileCategoryContact;
            }
            else
            {
                return DmTransferConsts.LocalFileCategoryFolder;
            }
        }

        /**
         * create a file transfer json object
         * 
         * @param file
         * @param specialChar
         */
        public static JObject CreateFileTransferObject(String file, bool specialChar = true)
        {
            // Describes a local file or directory as a JSON object for a peer, or returns null if
            // the path does not exist. Separators are changed to '/' first, and the title is the
            // text after the last '/', so C:/Music/a.mp3 gives a.mp3, and a name with no '/' is
            // used whole.
            file = file.Replace(Path.DirectorySeparatorChar, '/');

            // create a data object
            JObject objurl = new JObject();

            String fileName = file;
            String title;
            long size = 0;

            fileName = fileName.Replace(Path.DirectorySeparatorChar, '/');
            title = fileName.Substring(fileName.LastIndexOf('/') + 1);
            String category = GetRalteroCategoryByName(title);
            String subtype = DmTransferConsts.LocalFileSubtypeFile;
            int itemCount = 0;

            // A directory keeps size 0 and gets the dir subtype; its non-hidden entries are
            // counted one level deep.
            if (Directory.Exists(file))
            {
                subtype = DmTransferConsts.LocalFileSubtypeDir;
                DirectoryInfo info = new DirectoryInfo(file);
                FileSystemInfo[] fileSystemInfos = info.GetFileSystemInfos();

                foreach (FileSystemInfo fileSystemInfo in fileSystemInfos)
                {
                    if ((fileSystemInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                    {
                        itemCount++;
                    }
                }
            }
            else if (File.Exists(file))
            {
                FileInfo info = new FileInfo(file);
                size = info.Length;
            }
            else
            {
                return null;
            }

            // The path segment of both URLs is the URL-encoded result of
            // RalteroSecureManager.ChangetheFileName, and the name segment is the encoded title;
            // both URLs put Utilities.GetImei() in the host position.
            string tmpfile = RalteroSecureManager.Instance.ChangetheFileName(fileName);
            string inputFilePathEnc = HttpUtility.UrlEncode(tmpfile);
            string inputFileNameEnc = HttpUtility.UrlEncode(title);

            String uri = "http://{0}:9876/media/db/fetch/{1}/{2}/{3}";
            String url = String.Format(uri, Utilities.GetImei(), category,
                    inputFilePathEnc, inputFileNameEnc);

            String thumbUri = "http://{0}:9876/media/db/thumb/{1}/{2}/s{3}.bmp";
            String thumbUrl = String.Format(thumbUri, Utilities.GetImei(),
                    category, inputFilePathEnc, inputFileNameEnc);

            objurl.Add("IsNeedDecode", "Y");
            objurl.Add("url", url);
            objurl.Add("owner", Utilities.GetImei());
            objurl.Add("title", title);
            objurl.Add("titleType", 1);
            objurl.Add("category", category);
            objurl.Add("subtype", subtype);
            objurl.Add("thumb_url", thumbUrl);
            objurl.Add("thumb", "");
            // Seconds from the millisecond clock; with integer division, 5,999 ms becomes 5.
            objurl.Add("date", Utilities.CurrentTimeMillis() / 1000);
            objurl.Add("size", size);
            objurl.Add("path", fileName);
            return objurl;
        }

        /// <summary>
        /// Describes a local file for a chat message, with the caller's localIp as host, or returns
        /// null for a missing path. Directories pass the existence check but keep size 0. Both URLs
        /// carry the encoded full path and end in the literal segment /title.
        /// </summary>
        public static JObject CreateChatPhotoObject(String file, String localIp, String httpport)
        {
            JObject obj = new JObject();

            String fileName = file;
            String title;
            long size = 0;

            fileName = fileName.Replace(Path.DirectorySeparatorChar, '/');
            title = fileName.Substring(fileName.LastIndexOf('/') + 1);
            String category = GetRalteroCategoryByName(title);

            if (Directory.Exists(file))
            {
                //file is directory
            }
            else if (File.Exists(file))
            {
                FileInfo info = new FileInfo(file);
                size = info.Length;
            }
            else
            {
                return null;
            }

            string inputFilePathEnc = HttpUtility.UrlEncode(fileName);
            string inputFileNameEnc = HttpUtility.UrlEncode(title);



            String path_prefix = "http://{0}:9876/media/db/file/{1}/{2}";
            String pathurl = String.Format(path_prefix, localIp,
                    category, inputFilePathEnc);

            String thumb_prefix = "http://{0}:9876/media/db/thumb/{1}/{2}";
            String thumburl = String.Format(thumb_prefix, localIp,
                    category, inputFilePathEnc);

            string path = pathurl + "/title";
            string thumb = thumburl + "/title";

            obj.Add("path", path);
            obj.Add("title", title);
            obj.Add("thumb", thumb);

            // The nested item object carries the size together with fixed duration, subCate and
            // category values.
            JObject item = new JObject();
            item.Add("duration", 0);
            item.Add("subCate", 0);
            item.Add("category", 4);
            item.Add("size", size);

            obj.Add("item", item);

            return obj;
        }


        /**
         * create a file transfer json object
         * 
         * @param files
         */
        public JObject CreatDirTransferObject(string[] files, string cate)
        {
            // create a data object
            JObject objurl = new JObject();
            // Describes a batch of files as one virtual folder. files must hold at least one path,
            // because files[0] supplies the thumbnail and local_thumb, and bat_total records how
            // many files there are.
            string file = files[0];

            file = file.Replace(Path.DirectorySeparatorChar, '/');

            string name = file.Substring(file.LastIndexOf('/') + 1);

            DateTime dateTime = DateTime.Now;

            // The folder name comes from the current local time as yyyyMMdd_HHmm. A cate of image
            // appends _photo and audio appends _music, so a batch of images at 09:30 gets a name
            // ending in _0930_photo; other categories get no suffix.
            string foldername = dateTime.ToString("yyyyMMdd_HHmm");
            string inputFilePathEnc = HttpUtility.UrlEncode(file);
            string inputFileNameEnc = HttpUtility.UrlEncode(name);
            if (cate == "image")
            {
                foldername = foldername + '_' + "photo";
            }
            else if (cate == "audio")
            {
                foldername = foldername + '_' + "music";
            }

            string uri = "http://{0}:9876/media/db/fetch/folder/{1}/{2}";
            // The folder name fills both path slots of the fetch URL, while the thumbnail URL
            // points at the first file under the given cate.
            string url = String.Format(uri, Utilities.GetImei(), foldername, foldername);
            String thumbUri = "http://{0}:9876/media/db/thumb/{1}/{2}/s{3}.bmp";
            String thumbUrl = String.Format(thumbUri, Utilities.GetImei(), cate, inputFilePathEnc, inputFileNameEnc);

            objurl.Add("category", "folder");
            objurl.Add("title", foldername);
            objurl.Add("subtype", "dir");
            objurl.Add("path", foldername);
            objurl.Add("thumb_url", thumbUrl);
            objurl.Add("owner", Utilities.GetImei());
            objurl.Add("bat1_cat", cate);
            objurl.Add("bat_total", files.Length);
            objurl.Add("url", url);

            objurl.Add("thumb", "");
            objurl.Add("date", Utilities.CurrentTimeMillis() / 1000);
            objurl.Add("special", false);
            objurl.Add("local_thumb", file);
            objurl.Add("IsNeedDecode", "Y");

            return objurl;
        }
    }
}
