/*
 * Handles backup and restore messages from peer devices and downloads the files a device pushes.
 * Auth messages are parsed into AuthMessage and handed to the shared IAuth on the thread pool. A
 * backup request is checked with IsAuthorized, and a fresh BackupManager then becomes the
 * IReceiverCallback of a new ReceiverSession. Receivers ask for files through FetchData, which
 * downloads each one over HTTP with retries on a pool thread. When the session has no receivers
 * left, a completion message goes back to the device. Restore messages either list the stored
 * backups or send the chosen files back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Timers;
using DravoTix;
using FenbeRia.CamelLib.Module;

namespace FenbeRia.CamelLib
{
    public class BackupManager:
        IReceiverCallback
    {
        /// <summary>
        /// Number of download attempts in DoFetchRequest. The wait between attempts grows with each
        /// failure.
        /// </summary>
        const int MaxRetryTime = 3;

        /// <summary>
        /// Shared instance. HandleXBackupMsg also creates a separate instance for each request, and
        /// all of them take the same certifyCenter from BackupAuth.
        /// </summary>
        private static BackupManager inst = new BackupManager();

        public AuthEventHandleDelegate onAuthEventHandler { get; set; }
        public static BackupManager Instance
        {
            get
            {
                return inst;
            }
        }

        public DravoTix.IAuth certifyCenter = BackupAuth.Instance.certifyCenter;
        /// <summary>
        /// Set only on the per-request instances made in HandleXBackupMsg. The receiver callbacks
        /// and DoFetchRequest read the source ip, port and name from it, so those callbacks must
        /// arrive on the instance that owns the session.
        /// </summary>
        ReceiverSession receivers = null;
        List<ICamelCallback> callback = new List<ICamelCallback>();
        /// <summary>
        /// Copies the callback list under its lock, so callers can invoke the callbacks without
        /// holding the lock.
        /// </summary>
        private ICamelCallback[] getCallback()
        {
            ICamelCallback[] result = new ICamelCallback[] { };
            lock (callback)
            {
                result = callback.ToArray();
            }
            return result;
        }

        /// <summary>
        /// Returns true once the message is parsed and queued, not when the auth step finishes. A
        /// parse exception is logged and returns false. The peer is addressed at the message's ip
        /// and the fixed TCP port.
        /// </summary>
        public bool HandleXAuthMsg(string ip, JObject data)
        {
            Address adr;
            adr.ip = ip;
            adr.port = NetworkManager.TCP_PORT;

            try
            {
                var certMsg = this.GetCertMsgFromBody(data);
                ThreadPool.QueueUserWorkItem(state =>
                {
                    certifyCenter.Process(adr, certMsg);
                });
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.StackTrace);
                Logger.Instance.Error(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Each field is read with an explicit cast. A missing numeric field throws, while a
        /// missing string field becomes null.
        /// </summary>
        private AuthMessage GetCertMsgFromBody(JObject body)
        {
            AuthMessage msg = new AuthMessage();
            msg.header.verion = (int)body["VERSION"];
            msg.header.from = (string)body["FROM"];
            msg.header.to = (string)body["TO"];
            msg.header.sid = (string)body["SID"];
            msg.header.request = (int)body["REQUEST"];
            msg.control.code = (int)body["CODE"];
            msg.data.rand = (string)body["RAND"];
            msg.data.signature = (string)body["SIGNATURE"];

            return msg;
        }

        public bool HandleXBackupMsg(string ip, JObject data)
        {
            try
            {
                string peerName = (string)data["device"];
                string sid = (string)data["sid"];
                // Rejects the request unless the shared certifyCenter accepts the device name and
                // session id from the message.
                if (!certifyCenter.IsAuthorized(peerName, sid))
                {
                    Logger.Instance.Error("this device is not authorized");
                    return false;
                }

                // The port falls back to DmFspMsg.DM_FHS_LISTENING_PORT when the field is absent
                // or 0.
                int peerPort = 0;
                if (data["port"] != null)
                {
                    peerPort = (int)data["port"];
                }
                if (peerPort == 0)
                {
                    peerPort = DmFspMsg.DM_FHS_LISTENING_PORT;
                }
                // Each request has its own callback object, so its receivers' callbacks use its session.
                BackupManager handler = new BackupManager();
                handler.receivers = new ReceiverSession(ip, peerPort, peerName, sid, handler);

                // Observers are told of the request before the item list is parsed, so they are
                // notified even when parsing later fails and false is returned.
                ICamelCallback[] cbs = getCallback();
                foreach (ICamelCallback cb in cbs)
                {
                    cb.BackupRequestReceived(ip, peerName, null);
                }

                // Maps each category name to its items. For example, {type:"photo",
                // ids:[{name:"a.jpg",id:"7"}]} maps "photo" to one item with name a.jpg and id 7.
                // A repeated type makes Dictionary.Add throw, which the catch turns into false.
                Dictionary<string, BackupConts.PushArrayItem[]> arrays = new Dictionary<string, BackupConts.PushArrayItem[]>();
                var array = (JArray)data["array"];
                for (int i = 0; i < array.Count; i++)
                {
                    var entry = (JObject)array.ElementAt(i);
                    var type = (string)entry["type"];
                    var ids = (JArray)entry["ids"];
                    BackupConts.PushArrayItem[] list = new BackupConts.PushArrayItem[ids.Count];
                    for (int x = 0; x < ids.Count; x++)
                    {
                        var idEntry = (JObject)ids[x];
                        BackupConts.PushArrayItem item;
                        item.name = (string)idEntry["name"];
                        item.id = (string)idEntry["id"];
                        list[x] = item;
                    }
                    arrays.Add(type, list);
                }

                handler.receivers.HandleBackupRequest(arrays, ip, data);

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.StackTrace);
                Logger.Instance.Error(ex.Message);
                return false;
            }
        }

        public void OnRecvError(IReceiver receiver, string id, string msg)
        {
            Logger.Instance.Error(string.Format("{0} request {1} error. {2}", receiver.Type, id, msg));
        }

        public void OnRecvProgress(IReceiver receiver, string id, int percent, string msg)
        {
            Logger.Instance.Info(string.Format("{0} request {1} {2} {3}", receiver.Type, id, percent, msg));
        }

        /// <summary>
        /// Removes the finished receiver from the session, passing its failed files. Only when no
        /// receivers remain does it queue a function 13004 message to the source device, carrying
        /// its name and version 1.
        /// </summary>
        public void OnRecvComplete(IReceiver receiver, string[] errFiles)
        {
            Logger.Instance.Info(string.Format("{0} request complete", receiver.Type));
            receivers.RemoveLeft(receiver, errFiles);

            if (receivers.LeftReceiverCount() == 0)
            {
                FspDataTask task = new FspDataTask();
                task.ip = receivers.SrcIp;

                JObject jProc = new JObject();
                jProc.Add("device", receivers.SrcName);
                jProc.Add("Version", 1);
                jProc.Add("function", 13004);
                task.body = jProc;
                ThreadPool.QueueUserWorkItem(DoCompleteTask, task);
            }
        }

        /// <summary>
        /// Queues one download per item so the calling receiver is not blocked. Results come back
        /// through the receiver's OnFetchResult.
        /// </summary>
        public void FetchData(IReceiver receiver, BackupConts.PushArrayItem item)
        {
            FetchDataTask task = new FetchDataTask();
            task.id = item.id;
            task.name = item.name;
            task.receiver = receiver;
            ThreadPool.QueueUserWorkItem(DoFetchRequest, task);
        }

        public void FetchData(IReceiver receiver, string id)
        {

        }

        class FetchDataTask
        {
            public IReceiver receiver;
            public string id;
            public string name;
        }

        class FspDataTask
        {
            public string ip;
            public JObject body;
        }

        /// <summary>
        /// Sends the completion message to the user found at the source ip. If no user is
        /// registered there, it logs an error and stops.
        /// </summary>
        private void DoCompleteTask(object param)
        {
            FspDataTask task = (FspDataTask)param;
            DmUserHandle toSend = DmUserHandleManager.Instance.FindUserByIpAddress(task.ip);
            if (toSend == null)
            {
                Logger.Instance.Error("Backup complete to a empty user,do not send it");
                return;
            }
            NetworkManager.Instance.SendBackupMessage(task.body, toSend, 0);

            // When the custom folder flag is y, in either case, copies this device's backup folder
            // into the custom folder. The folder name is the user's decoded name, an underscore
            // and the first four characters of the device field; name Pad and device a1b2c3 give
            // Pad_a1b2.
            string customFolderFlag = IniFile.Instance.GetCustomfoldFlag();
            if (customFolderFlag.ToLower().Equals("y"))
            {
                //每台手机都创建一个文件夹，否则区别多手机备份的文件
                var name = toSend.DecodedName + "_" + string.Concat(((string)task.body["device"]).Take(4));

                string backupdir = RalteroFolderManager.SubFolder["Backup"];
                string localFolder = IniFile.Instance.GetCustomfold();
                string sSouceDir = backupdir.TrimEnd('\\') + "\\" + name;
                string destDir = localFolder.TrimEnd('\\') + "\\" + name;
                RalteroFolderManager.CopyDirectory(sSouceDir, destDir);
            }
        }

        private void DoFetchRequest(object param)
        {
            Logger.Instance.Info("Backup File download start");
            FetchDataTask task = (FetchDataTask)param;
            string format = "http://{0}:{4}/media/db/file/{1}/{2}/{3}";
            string uri = string.Format(format, receivers.SrcIp, task.receiver.Type, task.id, task.name, receivers.SrcPort);
            Logger.Instance.Info("http request: " + uri);

            Uri requestUri = new Uri(uri);
            DmHttpClient.LeaveDotsAndSlashesEscaped(requestUri);
            // Up to three attempts. After the first failure it waits 2000 × (3 − 2 + 1) = 4000 ms,
            // after the second 6000 ms, and the third failure reports code -1 to the receiver with
            // no stream.
            int retries = MaxRetryTime;
            Stream stream = null;
            int code = 0;
            long length = 0;
            while (retries > 0)
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUri);
                    request.Timeout = 1000 * 30;
                    request.UserAgent = "id=" + Utilities.GetImei() + " tl= ";
                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                    if (response.StatusCode == HttpStatusCode.OK)
                    {

                        // On 200 OK the receiver gets the response stream and content length
                        // synchronously. The finally block closes the stream right after, so the
                        // receiver must finish reading it inside OnFetchResult.
                        code = 0;
                        length = response.ContentLength;
                        stream = response.GetResponseStream();
                        task.receiver.OnFetchResult(task.name, task.id, code, length, stream);

                        //一次成功。跳出while

                        break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex.Message);
                    retries--;
                    if (retries <= 0)
                    {
                        code = -1;
                        Logger.Instance.Info("backup get files failed");
                        task.receiver.OnFetchResult(task.name, task.id, code, length, stream);
                        break;
                    }
                    else//重试
                    {
                        Logger.Instance.Debug("try:backup get files.. " + retries);
                        Thread.Sleep(2000 * (MaxRetryTime - retries + 1));
                        continue;
                    }
                }
                finally
                {
                    if (stream != null)
                    {
                        stream.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Answers a restore-list request with a function 13006 message sent back to the sender,
        /// with from and to swapped, carrying the session id, the backup root and the requesting
        /// user's IMEI. Returns false if no user is registered at the ip or anything throws.
        /// </summary>
        public bool HandleXRestoreFileListMsg(string ip, JObject data)
        {
            bool result = false;
            try
            {
                DmUserHandle peer_device = DmUserHandleManager.Instance.FindUserByIpAddress(ip);
                if (peer_device == null)
                {
                    Logger.Instance.Error("Backup complete to a empty user,do not send it");
                    return result;
                }
                string peerName = (string)data["from"];
                string sid = (string)data["sid"];
                RestoreManagers restoreManager = new RestoreManagers();
                JArray jarr = restoreManager.GetAllBackupFileList(peer_device);

                JObject newJson = new JObject();
                newJson.Add("port", "0");
                newJson.Add("sid", sid);
                newJson.Add("ver", "1");
                newJson.Add("function", "13006");
                newJson.Add("from", (string)data["to"]);
                newJson.Add("to", peerName);
                newJson.Add("rootpath", RalteroFolderManager.SubFolder["Backup"]);
                newJson.Add("raltero_ext_type", "1");
                newJson.Add("userimei", peer_device.UserProfile.Imei);

                // The list's last element is a summary of the per-type last backup times. It is
                // copied into the reply's top-level fields and removed, so array carries only file
                // entries. An empty list makes this lookup throw, giving false.
                var map = jarr[jarr.Count - 1];
                newJson.Add("last_backup_time_contact", map["last_backup_time_contact"]);
                newJson.Add("last_backup_time_sms", map["last_backup_time_sms"]);
                newJson.Add("last_backup_time_photo", map["last_backup_time_photo"]);
                newJson.Add("last_backup_time_app", map["last_backup_time_app"]);
                newJson.Add("last_backup_time_video", map["last_backup_time_video"]);
                jarr.Remove(map);

                newJson.Add("array", jarr);
                NetworkManager.Instance.SendBackupMessage(newJson, peer_device, 0);
                result = true;
            }
            catch (Exception)
            {
                result = false;
            }
            return result;

        }


        /// <summary>
        /// Sends back each requested file that exists inside the backup root. Each array entry
        /// gives devicename and seconddir, and the value under the key named by seconddir is a
        /// semicolon-separated file list. For example, seconddir photo with photo = "a.jpg;;b.jpg"
        /// sends Backup\dev\photo\a.jpg and b.jpg and skips the blank.
        /// </summary>
        public bool HandleXGetRestoreFilesMsg(string ip, JObject data)
        {
            bool result = false;
            try
            {
                JArray array = (JArray)data["array"];

                DmUserHandle toSend = DmUserHandleManager.Instance.FindUserByIpAddress(ip);
                if (toSend == null)
                {
                    Logger.Instance.Error("Backup complete to a empty user,do not send it");
                    return result;
                }

                foreach (JObject jp in array)
                {
                    string backuproot = RalteroFolderManager.SubFolder["Backup"];//服务器所保存的所有的备份文件
                    string devicename = (string)jp["devicename"];
                    string seconddir = (string)jp["seconddir"];
                    string filedir = backuproot + "\\" + devicename + "\\" + seconddir;
                    string filestrs = (string)jp[seconddir];
                    string[] files = filestrs.Split(';');
                    //创建发送的列表
                    foreach (string file in files)
                    {
                        if (file.Trim().Equals(""))
                            continue;
                        else
                        {
                            string sPath = filedir + "\\" + file;
                            // Paths outside the backup root, or naming a missing file, are skipped
                            // without a log entry.
                            if (IsInsideFolder(backuproot, sPath) && File.Exists(sPath))
                            {
                                FileInfo fi = new FileInfo(sPath);
                                try
                                {
                                    // Each file is sent on its own as a one-element array marked
                                    // with raltero_ext_type 1.
                                    JObject[] jobjarr = null;
                                    jobjarr = new JObject[1];
                                    for (int i = 0; i < 1; i++)
                                    {
                                        if (sPath.Contains("#") || sPath.Contains("+") || sPath.Contains("%") || sPath.Contains("&"))

                                        {

                                            jobjarr[i] = DmTransferManager.CreateFileTransferObject(sPath, true);
                                            jobjarr[i].Add("raltero_ext_type", "1");
                                        }
                                        else
                                        {
                                            jobjarr[i] = DmTransferManager.CreateFileTransferObject(sPath, true);
                                            jobjarr[i].Add("raltero_ext_type", "1");
                                        }
                                    }
                                    NetworkManager.Instance.SendFilesToTarget(jobjarr, toSend, null);
                                }
                                catch (Exception ex)
                                {
                                    // A failed send is logged and reported with the latest log
                                    // text, and the loop goes on to the next file.
                                    Logger.Instance.Error(ex.Message);
                                    string sLog = Logger.Instance.GetLatestLog();
                                    FenbeRia.ApiClient.EventApi.AddfailedInfoSync(sLog, "SendFilesFailed");
                                }


                            }

                        }
                    }

                }
                // True means the request was processed, even if some files were skipped or failed
                // to send.
                result = true;
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Resolves both paths to full form and checks, ignoring case, that the path starts with
        /// the root plus a trailing backslash. For root C:\Backup, C:\Backup\dev\a.jpg passes;
        /// C:\Backup\..\x.txt resolves to C:\x.txt and fails; C:\Backup2\a fails because the
        /// separator is part of the prefix. Any error while resolving returns false.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            try
            {
                string root = Path.GetFullPath((baseDir ?? string.Empty).TrimEnd('\\', '/') + "\\");
                string full = Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
