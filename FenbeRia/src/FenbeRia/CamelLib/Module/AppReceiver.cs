/*
 * Receiver for app backups: it reports the media type "app" and saves files under the Backup
 * folder in a per-device "app" subfolder that it creates on demand, returning an empty string when
 * that folder cannot be created.
 */
using System;
using System.IO;
using FenbeRia.BackupManager;

namespace FenbeRia.CamelLib.Module  {
	class AppReceiver : MediaReceiver {
		public AppReceiver(String dev, IReceiverCallback cb) : base(dev, cb) {
			this.Type = "app";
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
			return "app";
		}
	}
}
