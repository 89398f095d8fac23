using System;
using System.Collections.Generic;
using System.IO;

namespace FenbeRia
{
    /// <summary>
    /// The folders under the file save path: "Backup" for phone backups, "Thumbs" for thumbnails.
    /// </summary>
    public class RalteroFolderManager
    {
        public static Dictionary<string, string> SubFolder = new Dictionary<string, string>();

        /// <summary>
        /// Points the sub folders at the given save path and creates them.
        /// </summary>
        public static void SetRalteroFolder(string savePath)
        {
            foreach (string name in new string[] { "Backup", "Thumbs" })
            {
                string folder = savePath.TrimEnd('\\') + "\\" + name;
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                SubFolder[name] = folder;
            }
        }

        /// <summary>
        /// True when the disk of the transfer's target has room for it.
        /// </summary>
        public static bool CheckDestDisk(DmTransferHistory history)
        {
            try
            {
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(history.TargetPath)));
                return drive.AvailableFreeSpace > history.TotalBytes;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("CheckDestDisk: " + e.Message);
                return false;
            }
        }

        public static void CopyDirectory(string sourceDir, string destDir)
        {
            if (!Directory.Exists(sourceDir))
            {
                return;
            }
            Directory.CreateDirectory(destDir);
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                File.Copy(file, Path.Combine(destDir, Path.GetFileName(file)), true);
            }
            foreach (string dir in Directory.GetDirectories(sourceDir))
            {
                CopyDirectory(dir, Path.Combine(destDir, Path.GetFileName(dir)));
            }
        }
    }
}
