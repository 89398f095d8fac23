/*
 * Receiver for photo backups. It saves into Backup\<device folder>\photo, creating the folder
 * first and returning an empty string if that fails; MediaReceiver sends the type name "image"
 * when listing missing items to the phone.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using FenbeRia.BackupManager;

namespace FenbeRia.CamelLib.Module  {
	public class ImageReceiver : MediaReceiver {
		public ImageReceiver(String dev, IReceiverCallback cb) : base(dev, cb) {
			this.Type = "photo";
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
			return "photo";
		}
	}
}
