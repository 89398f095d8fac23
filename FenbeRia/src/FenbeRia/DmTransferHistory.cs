using System;
using System.ComponentModel;
using Newtonsoft.Json.Linq;

namespace FenbeRia
{
    /// <summary>
    /// One transfer record, a row of the history table (see SQLiteDBHelper). The setters of the
    /// values a window shows raise PropertyChanged; SetStatus and SetTotalBytes set them quietly,
    /// for rows read back from the database.
    /// </summary>
    public class DmTransferHistory : INotifyPropertyChanged
    {
        public delegate void TransferCompleteDelegate(DmTransferHistory history);

        /// <summary>
        /// Invoked by whoever ends the transfer (the download worker, the upload module); the
        /// manager adds its TaskEnd.
        /// </summary>
        public TransferCompleteDelegate TransferEnd;

        private TransferStatus status;
        private int progress;
        private long transferBytes;
        private long totalBytes;
        private string fileName;
        private string targetPath;

        public long Id { get; set; }
        public long Tag { get; set; }
        public long StartTime { get; set; }
        public long FileBytesInDir { get; set; }
        public int IsDir { get; set; }
        public int TransFileType { get; set; }
        public int FileSeqInDir { get; set; }
        public int BatTotal { get; set; }
        public string RemoteDeviceId { get; set; }
        public string RemotePlatform { get; set; }
        public string RemoteNick { get; set; }
        public string OwnerDeviceId { get; set; }
        public string BackupFileType { get; set; }
        public string BackupName { get; set; }
        public string FileURL { get; set; }
        public string ThumbUrl { get; set; }
        public string LocalThumbPath { get; set; }
        public string Key { get; set; }
        public string Lkey { get; set; }
        public string BatCat { get; set; }
        public TransferType TransType { get; set; }

        public TransferStatus Status
        {
            get { return status; }
            set { status = value; NotifyPropertyChanged("Status"); }
        }

        public int Progress
        {
            get { return progress; }
            set { progress = value; NotifyPropertyChanged("Progress"); }
        }

        public long TransferBytes
        {
            get { return transferBytes; }
            set { transferBytes = value; NotifyPropertyChanged("TransferBytes"); }
        }

        public long TotalBytes
        {
            get { return totalBytes; }
            set { totalBytes = value; NotifyPropertyChanged("TotalBytes"); }
        }

        public string FileName
        {
            get { return fileName; }
            set { fileName = value; NotifyPropertyChanged("FileName"); }
        }

        public string TargetPath
        {
            get { return targetPath; }
            set { targetPath = value; NotifyPropertyChanged("TargetPath"); }
        }

        public void SetStatus(TransferStatus s)
        {
            status = s;
        }

        public void SetTotalBytes(long bytes)
        {
            totalBytes = bytes;
        }

        /// <summary>
        /// The sender's record of an offer it pushes (built by DmTransferManager.Create*Object and
        /// completed by NetworkManager.SendFilesToTarget): the peer is "device", the key is "path".
        /// </summary>
        public static DmTransferHistory FromPushMsg(JObject content)
        {
            DmTransferHistory history = FromOffer(content);
            history.RemoteDeviceId = (string)content["device"];
            history.TargetPath = (string)content["path"];
            return history;
        }

        /// <summary>
        /// The receiver's record of an offer: the file or folder goes to the default folder under
        /// its title.
        /// </summary>
        public static DmTransferHistory FromReceivedMsg(JObject content)
        {
            DmTransferHistory history = FromOffer(content);
            history.TargetPath = IniFile.Instance.GetDefaultfold().TrimEnd('\\') + "\\" + history.FileName;
            return history;
        }

        private static DmTransferHistory FromOffer(JObject content)
        {
            DmTransferHistory history = new DmTransferHistory();
            history.FileURL = (string)content["url"];
            history.OwnerDeviceId = (string)content["owner"];
            history.RemoteNick = (string)content["nick_name"];
            history.FileName = (string)content["title"];
            history.ThumbUrl = (string)content["thumb_url"];
            history.Key = (string)content["path"];
            history.Lkey = (string)content["lKey"];
            history.TotalBytes = content["size"] == null ? 0 : (long)content["size"];
            history.IsDir = (string)content["subtype"] == DmTransferConsts.LocalFileSubtypeDir ? 1 : 0;
            history.BatCat = (string)content["bat1_cat"];
            history.BatTotal = content["bat_total"] == null ? 0 : (int)content["bat_total"];
            history.LocalThumbPath = (string)content["local_thumb"];
            history.Status = TransferStatus.Unknown;
            return history;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
