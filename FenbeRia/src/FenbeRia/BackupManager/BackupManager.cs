/*
 * Keeps one process-wide backup root with fixed Photo, Video and Music subfolders, and builds
 * per-device backup directories under it. SetBackupFolder should run before any BackupManager is
 * constructed, because the constructor reads that shared root to form root\type\imei and creates
 * the directory if needed. IsTargetPathNull and AreadyBackup then inspect that directory to tell
 * whether anything has been backed up yet, or whether a given file is already stored.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace FenbeRia.BackupManager
{
    public class DmBackupInfo
    {
        static private string backupFolder;
        static private string[] paths = { "Photo", "Video", "Music" };
        static private Dictionary<string, string> subPaths = new Dictionary<string, string>();
        static public Dictionary<string, string> SubFolder
        {
            get { return DmBackupInfo.subPaths; }
        }

        static public void SetBackupFolder(string path)
        {
            // Trailing backslashes are trimmed so joining with '\\' gives single separators. For
            // example, "D:\Backup\" becomes "D:\Backup", which then yields "D:\Backup\Photo".
            backupFolder = path.TrimEnd('\\');
            if (!Directory.Exists(backupFolder))
            {
                Directory.CreateDirectory(backupFolder);
            }
            foreach (string item in paths)
            {
                // The indexer overwrites existing keys, so calling this again with a new root
                // replaces the entries instead of throwing on duplicates.
                subPaths[item] = backupFolder + '\\' + item;
            }
            foreach (string item in DmBackupInfo.subPaths.Values)
            {
                if (!Directory.Exists(item))
                {
                    Directory.CreateDirectory(item);
                }
            }
        }

        static public string GetBackupFolder()
        {
            return backupFolder;
        }

    }

    public class BackupManager
    {
        private string _targetPath;
        public string Targetpath
        {
            get { return _targetPath; }
        }
        private long backupTime;
        public long BackupTime
        {
            get { return backupTime; }
        }
        private string deviceId;
        public string DeviceId
        {
            get { return deviceId; }
        }

        private string backupType;
        public string BackupType
        {
            get { return backupType; }
            set{ this.backupType = value; }
        }

        public BackupManager(string imei, long time, string type)
        {
            _targetPath = DmBackupInfo.GetBackupFolder() + '\\'
                          + type + '\\'
                          + imei;

            if (!Directory.Exists(_targetPath))
            {
                Logger.Instance.Debug("backup target path is not exist,create it");
                Directory.CreateDirectory(_targetPath);
            }

            this.deviceId = imei;
            this.backupTime = time;
            this.backupType = type;
        }

        public bool IsTargetPathNull()
        {
            if (!Directory.Exists(_targetPath))
            {
                Logger.Instance.Debug("backup target path is not exist,create it");
                Directory.CreateDirectory(_targetPath);
                // This returns true both when the directory had to be created and when it exists
                // but is empty.
                return true;
            }

            DirectoryInfo dir = new DirectoryInfo(_targetPath);
            if (dir.GetFiles().Length + dir.GetDirectories().Length == 0)
            {
                Logger.Instance.Debug("backup target path is null");
                return true;
            }

            return false;
        }

        public bool AreadyBackup(string name)
        {
            // Only a file directly inside the target directory counts, so a subdirectory with this
            // name returns false.
            string path = this._targetPath + '\\' + name;

            if (File.Exists(path))
            {
                return true;
            }
            return false;
        }
    }

    public enum BackupFileType
    {
        Photo,
        Picture,
        Music,
        Video,
        App,
        File
    }
}
