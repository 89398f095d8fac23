/*
 * Receiver for SMS backups, saving into Backup\<device folder>\sms. As with contacts, each
 * received file is written under a timestamped .xml name rather than its own, so repeated backups
 * keep separate files; the folder is created on demand.
 */
using System;
using System.IO;
using FenbeRia.BackupManager;

namespace FenbeRia.CamelLib.Module  {
	class SmsReceiver : MediaReceiver {
		public SmsReceiver(String dev, IReceiverCallback cb) : base(dev, cb) {
			this.Type = "sms";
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
			return "sms";
		}
	}
}
