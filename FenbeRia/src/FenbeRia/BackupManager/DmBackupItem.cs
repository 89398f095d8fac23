/*
 * Plain data holder for one backup history row. DmBackupData.ReadBackupItem fills it and its
 * insert and delete methods take it. Status has no column and is not set when rows are read.
 */
namespace FenbeRia.BackupManager
{
    public class DmBackupItem
    {
        public long Id { get; set; }

        public string RemoteDeviceId { get; set; }

        public long FileSize { get; set; }

        public string FileName { get; set; }

        public string MediaId { get; set; }

        private string _targetPath;
        public string TargetPath
        {
            get { return _targetPath; }
            set { _targetPath = value; }
        }

        public string FileType { get; set; }

        public long BackupTime { get; set; }

        BackupFileStatus status;
        public BackupFileStatus Status
        {
            get { return status; }
            set
            {
                status = value;
            }
        }
    }
}
