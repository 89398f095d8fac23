/*
 * Receiver for video backups that reports the media type "video", so for the same device it uses
 * the same Backup\<device folder>\video folder as VideoReceiver. The folder is created on demand,
 * and an empty path is returned when creation fails.
 */
using System;
using System.IO;
using FenbeRia.BackupManager;

namespace FenbeRia.CamelLib.Module  {
	class MovieReceiver : MediaReceiver {
		public MovieReceiver(String dev, IReceiverCallback cb) : base(dev, cb) {
			this.Type = "video";
		}

		public override String GetSavedPath(String dev) {
			String backupFolder = RalteroFolderManager.SubFolder["Backup"];
			String savedFolder = backupFolder + "\\" + dev + "\\" + this.GetMediaType();
			if (!Directory.Exists(savedFolder)) {
				try {
					Directory.CreateDirectory(savedFolder);
				}
				catch (Exception e) {
					Logger.Instance.Error(string.Format("Dir Create failed!! {0}", e.Message));
					return "";
				}
			}
			return savedFolder;
		}

		public override String GetMediaType() {
			return "video";
		}
	}
}
