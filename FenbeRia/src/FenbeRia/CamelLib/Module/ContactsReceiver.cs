/*
 * Receiver for contact backups, saving under Backup\<device folder>\contacts and creating that
 * folder when missing. GetSavedPath is called from the MediaReceiver constructor, so it runs
 * before this constructor sets Type; it returns an empty string if the folder cannot be made.
 */
using System;
using System.IO;
using FenbeRia.BackupManager;

namespace FenbeRia.CamelLib.Module  {
	class ContactsReceiver : MediaReceiver {
		public ContactsReceiver(String dev, IReceiverCallback cb) : base(dev, cb) {
			this.Type = "contacts";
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

			Logger.Instance.Debug(string.Format("Here to get contact dev: {0}", dev));
			return savedFolder;
		}

		public override String GetMediaType() {
			return "contacts";
		}
	}
}
