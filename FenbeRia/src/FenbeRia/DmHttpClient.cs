/*
 * Downloads one file or a whole directory over HTTP into a local folder, resuming and retrying as
 * needed, and saves the result to backup, task and transfer-log records. DmHttpDownload is the
 * BackgroundWorker entry point and dispatches on IsDir. A file arrives as a ".dm" temporary file
 * that is renamed when complete. A directory arrives as one response holding a header and data
 * record for each entry, copied by WriteFileData. Both paths keep resume state in the shared
 * DmTransferHistory, read its Status between reads to notice a pause or disconnect, and finish
 * with TransferEnd.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.IO;
using System.Threading;
using System.Reflection;

namespace FenbeRia
{
    public class DmHttpClient
    {
        /// <summary>
        /// Bit masks cleared from the integer flag field of the Uri's parser object by
        /// LeaveDotsAndSlashesEscaped.
        /// </summary>
        private const int UnEscapeDotsAndSlashes = 0x2000000;
        private const int SimpleUserSyntax = 0x20000;
        /// <summary>
        /// Number of consecutive failed attempts allowed before a download is marked Failed;
        /// successful progress resets the counter, so a long transfer can survive more than three
        /// failures in total.
        /// </summary>
        private const int MaxRetryTime = 3;

        /// <summary>
        /// Uses reflection to read the Uri's private "m_Syntax" parser and clear the
        /// UnEscapeDotsAndSlashes and SimpleUserSyntax bits in that parser's "m_Flags". It throws
        /// MissingFieldException when the runtime has no such fields. The change is made to the
        /// parser object, not to the Uri, so any other Uri that refers to the same parser object
        /// sees it too. Call it after the Uri is built and before it is used for a request.
        /// </summary>
        public static void LeaveDotsAndSlashesEscaped(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }
            FieldInfo fieldInfo = uri.GetType().GetField("m_Syntax", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fieldInfo == null)
            {
                throw new MissingFieldException("'m_Syntax' field not found");
            }
            object uriParser = fieldInfo.GetValue(uri);
            fieldInfo = typeof(UriParser).GetField("m_Flags", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (fieldInfo == null)
            {
                throw new MissingFieldException("'m_Flags' field not found");
            }
            object uriSyntaxFlags = fieldInfo.GetValue(uriParser);
            // The boxed flag is cast to int, and each mask is cleared with AND-NOT, so the other
            // bits are left as they were.
            uriSyntaxFlags = ((int)uriSyntaxFlags) & ~UnEscapeDotsAndSlashes;
            uriSyntaxFlags = ((int)uriSyntaxFlags) & ~SimpleUserSyntax;
            fieldInfo.SetValue(uriParser, uriSyntaxFlags);
        }

        /// <summary>
        /// BackgroundWorker DoWork handler: e.Argument must be a DmTransferHistory and sender a
        /// BackgroundWorker, otherwise it only logs and returns. IsDir == 1 selects the directory
        /// stream protocol and any other value selects the single-file download.
        /// </summary>
        public static void DmHttpDownload(object sender, DoWorkEventArgs e)
        {
            DmTransferHistory transfer = e.Argument as DmTransferHistory;
            BackgroundWorker worker = sender as BackgroundWorker;

            if (transfer == null || worker == null)
            {
                Logger.Instance.Error("worker or transfer is null.");
                return;
            }

            if (transfer.IsDir == 1)
            {
                HttpDownloadDir(sender, e);
            }
            else
            {
                HttpDownloadFile(sender, e);
            }
        }
        /// <summary>
        /// Single-file download. It resolves the target path (backup folder for TransFileType 1),
        /// builds the real URL, then loops requests with range resume into TargetPath + ".dm". When
        /// all bytes are in, it renames the temp file to a free name, then records the result in
        /// the backup data or the task store and always ends with TransferEnd. Resume state is
        /// TransferBytes/TotalBytes on the history object.
        /// </summary>
        private static void HttpDownloadFile(object sender, DoWorkEventArgs e)
        {
            Logger.Instance.Debug("File download start");
            DmTransferHistory transfer = e.Argument as DmTransferHistory;

            // TransFileType 1 is a backup, placed under base\<platform>_<first 4 chars of
            // RemoteDeviceId>\<BackupFileType>\. For example, platform "Android" and id "35812..."
            // give "Android_3581".
            if (transfer.TransFileType == 1)
            {
                string devId = transfer.RemoteDeviceId;
                string devnickname = transfer.RemotePlatform + "_" + devId.Substring(0, 4);
                string backType = transfer.BackupFileType;
                string originFileName = transfer.FileName;
                string defaultfoldFlag = IniFile.Instance.GetDefaultfoldFlag();
                string BackupPath = "";
                // Flag "Y" uses the application's Backup subfolder. Otherwise the custom folder
                // from IniFile is used, which is reset to the Backup subfolder first when it is
                // empty or "N/A". Trimming backslashes from each segment keeps exactly one
                // separator between the joined parts.
                if (defaultfoldFlag.Equals("Y"))
                {
                    BackupPath = RalteroFolderManager.SubFolder["Backup"].TrimEnd(new char[] { '\\' }) + "\\" + devnickname.TrimEnd(new char[] { '\\' }).TrimStart(new char[] { '\\' }) + "\\" + backType.TrimEnd(new char[] { '\\' }).TrimStart(new char[] { '\\' }) + "\\";
                }
                else
                {
                    string custombasefold = IniFile.Instance.GetCustomfold();
                    if (custombasefold.Equals("") || custombasefold.Equals("N/A") || custombasefold == null)
                    {
                        IniFile.Instance.SetCustomfold(RalteroFolderManager.SubFolder["Backup"]);
                    }
                    BackupPath = IniFile.Instance.GetCustomfold().TrimEnd(new char[] { '\\' }) + "\\" + devnickname.TrimEnd(new char[] { '\\' }).TrimStart(new char[] { '\\' }) + "\\" + backType.TrimEnd(new char[] { '\\' }).TrimStart(new char[] { '\\' }) + "\\";
                }

                if (!Directory.Exists(BackupPath))
                {
                    Directory.CreateDirectory(BackupPath);
                }
                transfer.TargetPath = BackupPath + "\\" + originFileName;
            }

            string localFile = transfer.FileName;
            // Bytes are written to a ".dm" temporary beside the target and only renamed after the
            // whole file has arrived, so a partial download is never left under the real name.
            localFile = transfer.TargetPath + ".dm";

            Logger.Instance.Debug("File URL: " + transfer.FileURL);
            Logger.Instance.Debug("Local file: " + localFile);

            string urlString = null;
            Uri url = null;

            try
            {
                // Internet downloads use FileURL as is. Device downloads treat the RemoteDeviceId
                // inside FileURL as a host placeholder. Any exception here, including a device
                // that FindUserByImei cannot resolve, is only logged, leaves url null, and leads
                // to the Failed branch below.
                if (transfer.TransType == TransferType.DownloadFromInternet)
                {
                    urlString = transfer.FileURL;
                    url = new Uri(urlString);
                }
                else
                {
                    DmUserHandle user = DmUserHandleManager.Instance.FindUserByImei(transfer.RemoteDeviceId);
                    urlString = transfer.FileURL;
                    urlString = urlString.Replace(transfer.RemoteDeviceId, user.IpAddr);
                    if (user.HttpPort > 0)
                    {
                        urlString = urlString.Replace(":9876", ":" + user.HttpPort);
                    }
                    Logger.Instance.Info("Download real url: " + urlString);
                    url = new Uri(urlString);
                    // Applied only to device URLs, after parsing and before WebRequest.Create, so
                    // the request uses the changed parser flags.
                    LeaveDotsAndSlashesEscaped(url);
                }
            }
            catch (Exception ee)
            {
                Logger.Instance.Error(ee.Message);
            }

            if (url != null)
            {
                Logger.Instance.Debug(url.ToString());
                int robustTimes = MaxRetryTime;
                bool cancel = false;
                // Each pass is one HTTP attempt. The loop ends on cancel, on completion (explicit
                // breaks), or when robustTimes reaches 0 after repeated exceptions.
                while (robustTimes > 0 && !cancel)
                {
                    Stream stream = null;
                    FileStream sw = null;

                    try
                    {
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                        if (transfer.TransType == TransferType.DownloadFromRemoteDevice)
                        {
                            // Device transfers get 10 s and internet transfers 20 s, for both the
                            // response wait and each stream read below.
                            request.Timeout = 10000;
                        }
                        else if (transfer.TransType == TransferType.DownloadFromInternet)
                        {
                            request.Timeout = 20000;
                        }
                        request.UserAgent = "id=" + Utilities.GetImei() + " tl= ";

                        // Resume: when bytes were already saved, only the remainder is requested
                        // from offset TransferBytes, and the file below is positioned at the same
                        // offset, so the two must stay equal.
                        if (transfer.TransferBytes > 0)
                        {
                            request.AddRange(transfer.TransferBytes);
                        }

                        transfer.Status = TransferStatus.Running;
                        HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                        stream = response.GetResponseStream();
                        if (transfer.TransType == TransferType.DownloadFromRemoteDevice)
                        {
                            stream.ReadTimeout = 10000;
                        }
                        else if (transfer.TransType == TransferType.DownloadFromInternet)
                        {
                            stream.ReadTimeout = 20000;
                        }

                        // TotalBytes is only taken from the response on a fresh start (it is -1
                        // when the server sends no length). A resumed request keeps the TotalBytes
                        // recorded earlier. OpenOrCreate does not truncate, so existing bytes past
                        // the seek point survive.
                        if (transfer.TransferBytes == 0)
                        {
                            transfer.TotalBytes = response.ContentLength;
                            sw = new FileStream(localFile, FileMode.OpenOrCreate);
                        }
                        else
                        {
                            sw = new FileStream(localFile, FileMode.OpenOrCreate);
                            sw.Seek(transfer.TransferBytes, SeekOrigin.Begin);
                        }

                        // Copies in 51200-byte chunks. Status is read before every chunk, so a
                        // pause or disconnect set elsewhere takes effect between reads.
                        byte[] buffer = new byte[51200];
                        int sumOfProgress = 0;

                        while (true)
                        {
                            //handle pause
                            if (transfer.Status == TransferStatus.Paused || transfer.Status == TransferStatus.DisConnect)
                            {
                                // Setting cancel makes the outer retry loop stop after the finally
                                // block closes both streams; the .dm file and TransferBytes remain
                                // for a later resume.
                                Logger.Instance.Debug("Download Canceled");
                                e.Cancel = true;
                                cancel = true;
                                break;
                            }

                            int readBytes = stream.Read(buffer, 0, buffer.Length);
                            transfer.TransferBytes += readBytes;
                            sw.Write(buffer, 0, readBytes);
                            // Any successful read restores the full retry budget, so only
                            // consecutive failures count toward giving up.
                            robustTimes = MaxRetryTime;

                            // Percentage of the whole file. For example, 512000 of 1024000 bytes
                            // gives 50. Progress is only raised when the integer percent grows, so
                            // it is published at most once per percent within this attempt.
                            double tmpProgress = (double)transfer.TransferBytes / (double)transfer.TotalBytes * 100;
                            int currentProgress = (int)tmpProgress;
                            if (currentProgress > sumOfProgress)
                            {
                                sumOfProgress = currentProgress;
                                transfer.Progress = currentProgress;
                            }

                            // With a known length, the copy stops as soon as the byte count
                            // reaches it, without waiting for the server to close.
                            if (transfer.TotalBytes >= 0 && transfer.TransferBytes >= transfer.TotalBytes)
                            {
                                break;
                            }
                            // The stream ended early. With a known length, this throws into the
                            // retry path below; with an unknown length, the bytes read so far
                            // become the total.
                            if (readBytes <= 0)
                            {
                                if (transfer.TotalBytes >= 0)
                                {
                                    throw new EndOfStreamException("connection closed before the whole file");
                                }
                                // No content length: the file ends where the body ends.
                                transfer.TotalBytes = transfer.TransferBytes;
                                break;
                            }
                        }

                        if (cancel)
                        {
                            break;
                        }

                        // Checks completion after a normal end of the read loop. If it is
                        // incomplete, the outer loop issues a new ranged request.
                        if (transfer.TransferBytes >= transfer.TotalBytes)
                        {
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error(ex.Message);
                        // Back-off grows with each consecutive failure: 4000 ms after the first
                        // (robustTimes 2), 6000 ms after the second, and at the third the transfer
                        // is marked Failed without sleeping.
                        robustTimes--;
                        if (robustTimes <= 0)
                        {
                            e.Cancel = true;
                            transfer.Status = TransferStatus.Failed;
                        }
                        else
                        {
                            Logger.Instance.Debug("download retry .. " + robustTimes);
                            System.Threading.Thread.Sleep(2000 * (MaxRetryTime - robustTimes + 1));
                        }
                    }
                    finally
                    {
                        // Both streams are closed on every exit path, including a break, so the
                        // .dm file can be renamed or reopened on the next attempt.
                        if (sw != null)
                        {
                            sw.Close();
                        }
                        if (stream != null)
                        {
                            stream.Close();
                        }
                    }
                }
            }
            else
            {
                // No request was made, so the history is failed immediately and still goes through
                // UpdateTask and TransferEnd below.
                transfer.Status = TransferStatus.Failed;
                Logger.Instance.Debug("parse url error");
            }

            // Completion requires Status still Running. A pause, disconnect or Failed status skips
            // the rename and leaves the .dm file for resume.
            if (transfer.Status == TransferStatus.Running && transfer.TransferBytes >= transfer.TotalBytes)
            {
                string uniqstring = "";
                int i = 1;
                // Splits at the last dot to insert a counter before the extension. For example, if
                // "a.jpg" exists, it tries "a-1.jpg", then "a-2.jpg", until a name is free. With
                // no dot, the counter is appended to the end.
                int index = transfer.TargetPath.LastIndexOf(".");

                string defaultFileTargetPath = transfer.TargetPath;
                string leftTargetPath = transfer.TargetPath;
                string rightTargetPath = transfer.TargetPath;
                if (index > 0)
                {
                    defaultFileTargetPath = transfer.TargetPath.Substring(0, index);
                    rightTargetPath = transfer.TargetPath.Substring(index);
                }

                string uniqFileName;
                while (true)
                {
                    uniqFileName = defaultFileTargetPath + uniqstring + rightTargetPath;
                    if (!File.Exists(uniqFileName))
                    {
                        break;
                    }

                    uniqstring = "-" + i;
                    i++;
                }
                transfer.TargetPath = uniqFileName;
                try
                {
                    File.Move(localFile, transfer.TargetPath);
                }
                catch (Exception ee)
                {
                    Logger.Instance.Error(ee.Message);
                }
                // An exception from the rename is only logged; the status becomes Success
                // regardless.
                transfer.Status = TransferStatus.Success;

                // Adds an entry for the finished transfer to the transfer log, with the byte count
                // and the local Utilities.GetImei() value as receiver.
                var logItem = new ApiClient.TransferApi.TransferItem(transfer.Lkey, transfer.FileName, transfer.TransferBytes, transfer.OwnerDeviceId, Utilities.GetImei(), 0, 0);
                logItem.RecvZid = ApiClient.ApiConfig.Instance.UserId;
                logItem.OwnerZid = "0000";
                ApiClient.TransferLogManager.Instance.AddTransferItem(logItem);
            }

            // A finished backup is stored as a backup item and its task record is removed. Every
            // other outcome persists the task through UpdateTask, so a paused or failed file can
            // resume from the saved TransferBytes.
            if (transfer.TransFileType == 1 && transfer.Status == TransferStatus.Success)
            {
                BackupManager.DmBackupItem mDmBackupItem = new BackupManager.DmBackupItem();
                mDmBackupItem.RemoteDeviceId = transfer.RemoteDeviceId;
                mDmBackupItem.FileName = transfer.FileName;
                mDmBackupItem.FileSize = transfer.TotalBytes;
                mDmBackupItem.FileType = transfer.BackupFileType;
                mDmBackupItem.TargetPath = transfer.TargetPath;
                mDmBackupItem.BackupTime = Utilities.CurrentTimeMillis();

                BackupManager.DmBackupData.Instance.InsertBackupItem(mDmBackupItem);

                // 删除任务记录
                DmTransferManager.Instance.DeleteTask(transfer, true);
                transfer.TransferEnd(transfer);
            }
            else
            {
                DmTransferManager.Instance.UpdateTask(transfer);

                e.Result = transfer;
                Logger.Instance.Debug("download: " + transfer.TransferBytes + "/" + transfer.TotalBytes + ", " + transfer.FileURL);

                transfer.TransferEnd(transfer);
            }
        }

        /// <summary>
        /// Directory download. One HTTP response carries the directory as consecutive
        /// DmDirFileHeader records, each followed by FileLength data bytes, until a DirEnd header.
        /// FileSeqInDir (next entry index) and FileBytesInDir (bytes of that entry already written)
        /// are the resume state, sent back on the next request. Backups write each file as ".dm",
        /// check its length and record it in the backup data. Other transfers write straight to the
        /// final name.
        /// </summary>
        private static void HttpDownloadDir(object sender, DoWorkEventArgs e)
        {
            Logger.Instance.Debug("Dir download start");
            DmTransferHistory transfer = e.Argument as DmTransferHistory;
            string tempParentFolder = "";

            // Same backup folder layout as for single files, but the folder itself becomes
            // TargetPath. A failure to create it notifies the UI through OnDeleteTransfer and is
            // logged, and the download still continues.
            if (transfer.TransFileType == 1)
            {
                string devId = transfer.RemoteDeviceId;
                string devnickname = transfer.RemotePlatform + "_" + devId.Substring(0, 4);
                string backType = transfer.BackupFileType;
                string defaultfoldFlag = IniFile.Instance.GetDefaultfoldFlag();
                if (defaultfoldFlag.Equals("Y"))
                {
                    tempParentFolder = RalteroFolderManager.SubFolder["Backup"].TrimEnd(new char[] { '\\' }) + "\\" + devnickname.TrimEnd(new char[] { '\\' }).TrimStart(new char[] { '\\' }) + "\\" + backType.TrimEnd(new char[] { '\\' }).TrimStart(new char[] { '\\' }) + "\\";
                }
                else
                {
                    string custombasefold = IniFile.Instance.GetCustomfold();
                    if (custombasefold.Equals("") || custombasefold.Equals("N/A") || custombasefold == null)
                    {
                        IniFile.Instance.SetCustomfold(RalteroFolderManager.SubFolder["Backup"]);
                    }

                    tempParentFolder = IniFile.Instance.GetCustomfold().TrimEnd(new char[] { '\\' }) + "\\" + devnickname.TrimEnd(new char[] { '\\' }).TrimStart(new char[] { '\\' }) + "\\" + backType.TrimEnd(new char[] { '\\' }).TrimStart(new char[] { '\\' }) + "\\";
                }

                if (!Directory.Exists(tempParentFolder))
                {
                    
                    try
                    { 
                        Directory.CreateDirectory(tempParentFolder);
                    }
                    catch (Exception ex)
                    {
                        BackupNotifyToUI.Instance.OnDeleteTransfer(transfer);
                        string s = string.Format("**** OnDeleteTranser: {0}, {1}****", "HttpDownloadDir", ex.Message);
                        Logger.Instance.Error(s);
                    }
                }
                transfer.TargetPath = tempParentFolder;
            }

            string localFolder = transfer.FileName;

            // Every entry of the stream is placed under this folder, and IsInsideFolder below
            // checks against it.
            localFolder = transfer.TargetPath;

            if (!Directory.Exists(localFolder))
            {
                
                try
                {
                    Directory.CreateDirectory(localFolder);
                }
                catch (Exception e2)
                {
                    BackupNotifyToUI.Instance.OnDeleteTransfer(transfer);
                    string s = string.Format("**** OnDeleteTranser: {0}, {1}****", "HttpDownloadDir", e2.Message);
                    Logger.Instance.Error(s);
                }
            }

            string urlString = null;
            Uri url = null;
            string tempFromOS = "";

            try
            {
                if (transfer.TransType == TransferType.DownloadFromInternet)
                {
                    urlString = transfer.FileURL;
                    url = new Uri(urlString);
                }
                else
                {
                    DmUserHandle user = DmUserHandleManager.Instance.FindUserByImei(transfer.RemoteDeviceId);
                    // The remote OS type decides in ToHostPath whether '/' separators are
                    // converted. Internet downloads keep "" here, so their names are always
                    // converted.
                    tempFromOS = user.UserProfile.RalteroOSType;
                    urlString = transfer.FileURL.Replace(transfer.RemoteDeviceId, user.IpAddr);
                    if (user.HttpPort > 0)
                    {
                        urlString = urlString.Replace(":9876", ":" + user.HttpPort);
                    }
                    Logger.Instance.Info("Download real url: " + urlString);
                    url = new Uri(urlString);
                    LeaveDotsAndSlashesEscaped(url);
                }

            }
            catch (Exception ee)
            {
                Logger.Instance.Error(ee.Message);
            }

            if (url != null)
            {
                int robustTimes = MaxRetryTime;
                bool cancel = false;
                // One pass per HTTP request. A pass that ends without completion resends the
                // request with the current FileSeqInDir and FileBytesInDir.
                while (robustTimes > 0 && !cancel)
                {
                    Stream stream = null;
                    FileStream sw = null;
                    BackupManager.DmBackupItem mDmBackupItem = new BackupManager.DmBackupItem();
                    try
                    {
                        // The transfer may already be paused before any request is made; breaking
                        // out here skips the network entirely.
                        if (transfer.Status == TransferStatus.Paused
                            || transfer.Status == TransferStatus.DisConnect)
                        {
                            Logger.Instance.Info("********** Download dir canceled **********");
                            cancel = true;
                            e.Cancel = true;
                            break;
                        }

                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                        if (transfer.TransType == TransferType.DownloadFromRemoteDevice)
                        {
                            request.Timeout = 10000;
                        }
                        else if (transfer.TransType == TransferType.DownloadFromInternet)
                        {
                            request.Timeout = 20000;
                        }
                        request.UserAgent = "id=" + Utilities.GetImei() + " tl= ";
                        // "fileseq" sends the index of the next entry to receive, so a retried
                        // request continues at that entry rather than from the start of the
                        // directory.
                        request.Headers.Add("downloader_version", "2");
                        request.Headers.Add("fileseq", transfer.FileSeqInDir.ToString());
                        // Backups discard any partial entry and take it again from its start, so
                        // no range is requested. Other transfers request a range starting at the
                        // bytes already written for the current entry.
                        if (transfer.TransFileType == 1)
                        {
                            if (transfer.FileBytesInDir > 0)
                            {
                                transfer.FileBytesInDir = 0;
                            }
                        }
                        else
                        {
                            if (transfer.FileBytesInDir > 0)
                            {
                                request.AddRange(transfer.FileBytesInDir);
                            }
                        }

                        HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                        stream = response.GetResponseStream();
                        if (transfer.TransType == TransferType.DownloadFromRemoteDevice)
                        {
                            stream.ReadTimeout = 10000;
                        }
                        else if (transfer.TransType == TransferType.DownloadFromInternet)
                        {
                            stream.ReadTimeout = 20000;
                        }

                        if (transfer.Status == TransferStatus.Paused
                            || transfer.Status == TransferStatus.DisConnect)
                        {
                            Logger.Instance.Info("Download dir canceled");
                            cancel = true;
                            e.Cancel = true;
                            break;
                        }
                        transfer.Status = TransferStatus.Running;

                        bool done = false;
                        // Reads one entry per iteration. It leaves with done on DirEnd, and breaks
                        // with cancel on pause or disconnect.
                        while (!done)
                        {
                            if (transfer.Status == TransferStatus.Paused
                            || transfer.Status == TransferStatus.DisConnect)
                            {
                                Logger.Instance.Info("Download dir canceled");
                                cancel = true;
                                break;
                            }

                            // Captured before the header is read, because WriteFileData and the
                            // end of this iteration change FileBytesInDir.
                            long offset = transfer.FileBytesInDir;

                            Logger.Instance.Debug(string.Format("****** offset {0} ******", offset));
                            DmDirFileHeader header = new DmDirFileHeader();
                            // Header parsing consumes bytes from the shared response stream, so
                            // the stream must sit exactly at a record boundary; WriteFileData
                            // guarantees this by reading no more than FileLength.
                            header.ReadFromStream(stream);

                            if (header.DirEnd)
                            {
                                done = true;
                                break;
                            }

                            // Names arrive relative to the sender's root. After separator
                            // conversion, the first path segment is dropped so entries land
                            // directly in localFolder.
                            header.FileName = ToHostPath(header.FileName, tempFromOS);
                            header.FileName = RemoveRootFolder(header.FileName);
                            // A name that resolves outside localFolder, such as "..\\..\\x",
                            // aborts the attempt with InvalidDataException, which counts as a
                            // failed try in the retry logic.
                            if (!IsInsideFolder(localFolder, header.FileName))
                            {
                                throw new InvalidDataException("Invalid file name in directory stream: " + header.FileName);
                            }

                            if (header.IsDir)
                            {
                                string folderName = localFolder + "\\" + header.FileName;
                                if (!Directory.Exists(folderName))
                                {
                                    try
                                    {
                                        Directory.CreateDirectory(folderName);
                                    }
                                    catch (Exception e3)
                                    {
                                        BackupNotifyToUI.Instance.OnDeleteTransfer(transfer);
                                        string s = string.Format("**** OnDeleteTranser: {0}, {1}****", "HttpDownloadDir", e3.Message);
                                        Logger.Instance.Error(s);
                                    }
                                }
                            }
                            else if (transfer.TransFileType == 1)
                            {
                                // Backup entries are written to "<name>.dm" and renamed only if
                                // the written length matches the header's FileLength.
                                string localFile = localFolder + "\\" + header.FileName + ".dm";
                                string targetFile = localFolder + "\\" + header.FileName;
                             
                                Logger.Instance.Debug(String.Format("****** Now Download : {0} ******", localFile));
                                mDmBackupItem.FileName = targetFile;
                                mDmBackupItem.FileSize = header.FileLength;
                                String localFileParent = GetParentFolder(localFile);
                                if (!Directory.Exists(localFileParent))
                                {
                                    try
                                    {
                                        Directory.CreateDirectory(localFileParent);
                                    }
                                    catch (Exception e4)
                                    {
                                        BackupNotifyToUI.Instance.OnDeleteTransfer(transfer);
                                        string s = string.Format("**** OnDeleteTranser: {0}, {1}****", "HttpDownloadDir", e4.Message);
                                        Logger.Instance.Error(s);
                                    }
                                }

                                // FileBytesInDir was set to 0 for backups, so writing starts at
                                // the beginning of the .dm file.
                                sw = new FileStream(localFile, FileMode.OpenOrCreate, FileAccess.Write);

                                if (offset > 0)
                                {
                                    sw.Seek(0, SeekOrigin.Begin);
                                }
                                WriteFileData(transfer, sw, stream, header.FileLength);
                                sw.Close();

                                // save content in database
                                mDmBackupItem.RemoteDeviceId = transfer.RemoteDeviceId;
                                mDmBackupItem.FileType = transfer.BackupFileType;
                                mDmBackupItem.TargetPath = transfer.TargetPath;
                                mDmBackupItem.BackupTime = Utilities.CurrentTimeMillis();
                                FileInfo fi = new FileInfo(localFile);
                                // An existing file under the target name is removed before the
                                // move, because FileInfo.MoveTo does not overwrite.
                                if (File.Exists(targetFile))
                                {
                                    File.Delete(targetFile);
                                }
                                // On a length match, the file is renamed and a backup item is
                                // inserted. On a mismatch, the partial file is deleted, and the -1
                                // here together with the increment at the end of the iteration
                                // leaves FileSeqInDir unchanged for this entry.
                                if (fi.Length == mDmBackupItem.FileSize)
                                {
                                    fi.MoveTo(targetFile);
                                    BackupManager.DmBackupData.Instance.InsertBackupItem(mDmBackupItem);
                                    Logger.Instance.Debug(String.Format("****** in db {0}; {1} ******",mDmBackupItem.RemoteDeviceId,mDmBackupItem.FileName));
                                }
                                else 
                                {
                                    File.Delete(fi.FullName);
                                    transfer.FileSeqInDir -= 1;
                                    Logger.Instance.Debug(String.Format("****** file delete {0} filelength:{1} - dbitemfilesize:{2}******", fi.FullName,fi.Length,mDmBackupItem.FileSize));
                                }

                            }
                            else
                            {
                                // Non-backup entries are written straight to the final name,
                                // seeking to the saved offset to resume a partly written file.
                                // OpenOrCreate keeps the bytes already there.
                                string localFile = localFolder + "\\" + header.FileName;

                                Logger.Instance.Debug(String.Format("****** Now Download : {0} ******", localFile));
                                String localFileParent = GetParentFolder(localFile);

                                if (!Directory.Exists(localFileParent))
                                {
                                    try
                                    {
                                        Directory.CreateDirectory(localFileParent);
                                    }
                                    catch (Exception e5)
                                    {
                                        BackupNotifyToUI.Instance.OnDeleteTransfer(transfer);
                                        string s = string.Format("**** OnDeleteTranser: {0}, {1}****", "HttpDownloadDir", e5.Message);
                                        Logger.Instance.Error(s);
                                    }
                                }

                                sw = new FileStream(localFile, FileMode.OpenOrCreate, FileAccess.Write);

                                if (offset > 0)
                                {
                                    sw.Seek(offset, SeekOrigin.Begin);
                                }
                                WriteFileData(transfer, sw, stream, header.FileLength);
                                sw.Close();
                            }

                            // A pause during WriteFileData ends the loop before FileSeqInDir
                            // advances, so the interrupted entry is requested again on resume
                            // together with its FileBytesInDir.
                            if (transfer.Status == TransferStatus.Paused)
                            {
                                Logger.Instance.Info("Download dir canceled");
                                break;
                            }

                            // The entry is complete: move to the next index and clear the
                            // per-entry byte offset.
                            transfer.FileSeqInDir++;
                            transfer.FileBytesInDir = 0;
                        }

                        if (cancel)
                        {
                            break;
                        }

                        // Success comes from a DirEnd header, or from the sequence counter
                        // reaching a positive BatTotal.
                        if (done || (transfer.FileSeqInDir >= transfer.BatTotal && transfer.BatTotal > 0))
                        {
                            transfer.Status = TransferStatus.Success;
                            break;
                        }
                        // A pass that returns without an exception restores the full retry budget.
                        robustTimes = MaxRetryTime;
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error(ex.Message);
                        // Same budget and back-off as single files: 4000 ms, then 6000 ms, then
                        // Failed on the third consecutive failure.
                        robustTimes--;
                        if (robustTimes <= 0)
                        {
                            e.Cancel = true;
                            transfer.Status = TransferStatus.Failed;
                        }
                        else
                        {
                            Logger.Instance.Debug("download retry .. " + robustTimes);
                            System.Threading.Thread.Sleep(2000 * (MaxRetryTime - robustTimes + 1));
                        }
                    }
                    finally
                    {
                        // Close errors are swallowed so that cleanup never replaces the original
                        // exception or the retry decision.
                        try
                        {
                            if (sw != null)
                            {
                                sw.Close();
                            }
                            if (stream != null)
                            {
                                stream.Close();
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            else
            {
                Logger.Instance.Error("parse url error");
                transfer.Status = TransferStatus.Failed;
            }

            // On success, progress is forced to 100.
            if (transfer.Status == TransferStatus.Success)
            {
                transfer.Progress = 100;
                string uniqloaclFolder = transfer.TargetPath;
                try
                {
                    Directory.Move(localFolder, uniqloaclFolder);
                }
                catch (Exception)
                {
                }
                // For "image" and "audio" batches, TargetPath becomes the first file in the folder
                // and Key keeps the folder path. Other categories point at the folder.
                if (transfer.BatCat == "image" || transfer.BatCat == "audio")
                {
                    string[] files = Directory.GetFiles(uniqloaclFolder);
                    string firstFile = files[0];
                    transfer.TargetPath = firstFile;
                    transfer.Key = uniqloaclFolder;
                }
                else
                {
                    transfer.TargetPath = uniqloaclFolder;
                }

                var logItem = new ApiClient.TransferApi.TransferItem(transfer.Lkey, transfer.FileName, transfer.TransferBytes, transfer.OwnerDeviceId, Utilities.GetImei(), 0, 0);
                logItem.RecvZid = ApiClient.ApiConfig.Instance.UserId;
                logItem.OwnerZid = "0000";
                ApiClient.TransferLogManager.Instance.AddTransferItem(logItem);

            }
            // Every outcome, including failure and pause, is persisted with UpdateTask, reported
            // through e.Result, and closed with TransferEnd.
            DmTransferManager.Instance.UpdateTask(transfer);
            e.Result = transfer;
            Logger.Instance.Debug("download: " + transfer.TransferBytes + "/" + transfer.TotalBytes + ", " + transfer.FileURL);

            transfer.TransferEnd(transfer);
        }

        /// <summary>
        /// Copies exactly len bytes of one directory entry from sin to sout, reading at most 51200
        /// bytes at a time and never past len, so the next header stays unread in the stream. For
        /// example, len 120000 reads 51200, 51200, then 17600. It returns early on pause,
        /// disconnect or end of stream. With len 0, the single pass reads 0 bytes and returns.
        /// </summary>
        private static void WriteFileData(DmTransferHistory history, FileStream sout, Stream sin, long len)
        {
            int bufLen = 51200;
            byte[] buffer = new byte[bufLen];
            int readLen = bufLen;
            long totalReadLen = 0;

            do
            {
                //handle pause
                if (history.Status == TransferStatus.Paused
                || history.Status == TransferStatus.DisConnect)
                {
                    Logger.Instance.Info("Download dir canceled");
                    return;
                }

                readLen = bufLen;
                if ((len - totalReadLen) < bufLen)
                {
                    readLen = (int)(len - totalReadLen);
                }
                int read = sin.Read(buffer, 0, readLen);

                if (read <= 0)
                {
                    return;
                }

                sout.Write(buffer, 0, read);
                totalReadLen += read;

                // update information
                history.FileBytesInDir += read;
                history.TransferBytes += read;
                if (history.TransferBytes > history.TotalBytes)
                {
                    history.TransferBytes = history.TotalBytes;
                }

                double tmpProgress = (double)history.TransferBytes / (double)history.TotalBytes * 100;
                int currentProgress = (int)tmpProgress;

                history.Progress = currentProgress;
            }
            while (totalReadLen < len);
        }

        /// <summary>
        /// Converts '/' to '\\' unless fromOS contains "Windows". For example, "Pics/a.jpg" from a
        /// non-Windows sender becomes "Pics\\a.jpg". A null fromOS throws inside the try, is
        /// logged, and the name is returned unchanged.
        /// </summary>
        private static string ToHostPath(string path, string fromOS)
        {

            string tempfname = path;
             
            try
            {
                // windows download file doesn't change "\" to "/", so don't change this file name
                if (!fromOS.Contains("Windows"))
                {
                    tempfname = tempfname.Replace("/", "\\");
                }
            } 
            catch (Exception)
            {
                Logger.Instance.Error("ToHostPath Error.");
            }

            return tempfname;            
        }

        /// <summary>
        /// Returns true when folder\relativePath resolves at or below folder. Both paths are
        /// normalised by Path.GetFullPath and end with a separator before the case-insensitive
        /// prefix test, so a base of "C:\\dl\\a" does not accept "C:\\dl\\ab\\x".
        /// </summary>
        private static bool IsInsideFolder(string folder, string relativePath)
        {
            string baseFull = Path.GetFullPath(folder + "\\");
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(folder + "\\" + relativePath);
            if (!full.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                full += Path.DirectorySeparatorChar;
            }
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Drops everything up to and including the first backslash. For example,
        /// "Root\\sub\\a.jpg" becomes "sub\\a.jpg". With no backslash, IndexOf returns -1 and the
        /// whole path is returned.
        /// </summary>
        private static string RemoveRootFolder(string path)
        {
            int posSep = path.IndexOf("\\");
            string newPath = path.Substring(posSep + 1);
            return newPath;
            
        }

        /// <summary>
        /// Returns path without a trailing backslash when no such directory exists. Otherwise it
        /// appends "-1", "-2" and so on to the original path until a free name is found. For
        /// example, if "C:\\dl\\Album" exists, it tries "C:\\dl\\Album-1".
        /// </summary>
        private static string GetUniqFolderName(string path)
        {
            int i = 1;
            string folderName = path;

            if (folderName.EndsWith("\\"))
            {
                folderName = folderName.Substring(0, folderName.Length - 1);
            }
            while (Directory.Exists(folderName))
            {
                folderName = path + "-" + i;
                i++;
            }
            return folderName;
        }

        

        /// <summary>
        /// Strips one trailing backslash, then cuts at the last backslash. For example,
        /// "C:\\dl\\a\\b.jpg" gives "C:\\dl\\a". When the only backslash is at position 0, or there
        /// is none, the path is returned without its trailing backslash.
        /// </summary>
        private static string GetParentFolder(string path)
        {
            int lastPos = 0;

            string parentPath = path;
            if (path.EndsWith("\\"))
            {
                parentPath = path.Substring(0, path.Length - 1);
            }
            lastPos = parentPath.LastIndexOf("\\");
            if (lastPos > 0)
            {
                parentPath = parentPath.Substring(0, lastPos);
            }

            return parentPath;
        }

    }
}
