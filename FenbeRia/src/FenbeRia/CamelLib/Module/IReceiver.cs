/*
 * Tracks one batch of files being backed up from a phone and reports its progress. IReceiver keeps
 * the pending and failed name lists under listLock, turns finished files into a history percentage
 * and fires OnRecvComplete once nothing is pending. HandleBackupRequest fills the pending list
 * first, then hands the batch to the subclass. MediaReceiver skips items already backed up,
 * fetches the rest through the callback and, in OnFetchResult, streams each returned file into the
 * device's save folder and records it in DmBackupData; its third overload instead sends the phone
 * the list of items still missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json.Linq;
using FenbeRia.BackupManager;

namespace FenbeRia.CamelLib.Module
{
	public abstract class IReceiver
	{
		public String Type { get; set; } //music, video, photo, app

		protected String remoteDevice;
		protected IReceiverCallback callback;

		protected DmTransferHistory History = new DmTransferHistory();

		/// <summary>
		/// Names still pending in the current batch; HandleBackupRequest refills it, and OnProgress
		/// and OnError remove entries under listLock.
		/// </summary>
		protected List<String> leftFiles = new List<String>();

		// files cannot be fetched successfully.
		protected List<String> errorFiles = new List<String>();

		protected object listLock = new object();

		/// <summary>
		/// Item count of the batch and the divisor for the percentage; only the PushArrayItem
		/// overloads of HandleBackupRequestInternal set it.
		/// </summary>
		protected long FileNum;
		private int lastProgress;
		private int curProgress;

		public IReceiver(String dev, IReceiverCallback cb)
		{
			callback = cb;
			remoteDevice = dev;

			History.Status = TransferStatus.Unknown;
			History.TransType = TransferType.ReceiveFile;
			History.Tag = 0x00000002;

			// The handle is dereferenced without a check, so dev must resolve to a known user.
			DmUserHandle userhandle = DmUserHandleManager.Instance.FindUserByImei(dev);
			History.RemoteNick = userhandle.DecodedName;
			History.RemotePlatform = userhandle.UserProfile.RalteroPlatform;
			History.IsDir = 1;
			History.Progress = 0;
			History.TransferBytes = 0;
			History.OwnerDeviceId = dev;
		}

		/// <summary>
		/// Moves the file from pending to failed; if that was the last pending file, OnProgress
		/// then reports the batch complete.
		/// </summary>
		protected void OnError(String id, String msg)
		{
			lock (listLock) {
				leftFiles.Remove(id);
				errorFiles.Add(id);
			}
			//done
			callback.OnRecvError(this, id, msg);
			this.OnProgress(id, 0, msg);
		}

		protected void OnProgress(String id, int percent, String msg)
		{
			double progress;
			//don't lock callback, fuck you bug!!!
			callback.OnRecvProgress(this, id, percent, msg);
			lock (listLock) {
				// Only a report of 100 or more finishes a file; Remove drops the first matching
				// name, so a repeated 100 for the same name changes nothing. Example: FileNum 4
				// with three names left after the removal gives TransferBytes 1 and progress 25.
				if (percent >= 100) {
					leftFiles.Remove(id);

					//calculate here
					History.TransferBytes = this.FileNum - leftFiles.Count;
					progress = (double)History.TransferBytes / (double)FileNum * 100;
					curProgress = (int)progress;
					if (curProgress > this.lastProgress) {
						this.History.Progress = curProgress;
						this.lastProgress = curProgress;
					}
				}

				// Checked on every call, not only at 100: any OnProgress or OnError that finds the
				// list empty marks the history Success, saves it, refreshes listeners and passes
				// the failed names to OnRecvComplete. Failed files do not change the Success
				// status.
				if (leftFiles.Count == 0) {
					//Update History and transfer result
					History.Progress = 100;
					History.Status = TransferStatus.Success;
					DmTransferManager.Instance.UpdateTask(History);

					DmTransferHistoryManager.Instance.NotifyDataSetChanged();

					callback.OnRecvComplete(this, errorFiles.ToArray());
				}
			}
		}

		protected void FetchData(String id)
		{
			callback.FetchData(this, id);
		}
		protected void FetchData(BackupConts.PushArrayItem item)
		{
			callback.FetchData(this, item);
		}

		public void HandleBackupRequest(String[] ids)
		{
			// The pending list is filled before the subclass runs because items found already
			// backed up are removed at once through OnProgress; filling it afterwards would leave
			// those names pending.
			this.errorFiles.Clear();
			this.leftFiles.Clear();
			leftFiles.AddRange(ids);

			this.HandleBackupRequestInternal(ids);
		}

		public void HandleBackupRequest(BackupConts.PushArrayItem[] ids)
		{
			this.errorFiles.Clear();
			this.leftFiles.Clear();

			//add ids's file name part to leftFiles
			for (int i = 0; i < ids.Length; i++) {
				leftFiles.Add (ids[i].name);
			}

			this.HandleBackupRequestInternal(ids);
		}

		public void HandleBackupRequest(BackupConts.PushArrayItem[] ids, String ip, JObject data)
		{
			this.errorFiles.Clear();
			this.leftFiles.Clear();

			//add ids's file name part to leftFiles
			for (int i = 0; i < ids.Length; i++) {
				leftFiles.Add (ids[i].name);
			}

			this.HandleBackupRequestInternal(ids, ip, data);
		}

		protected abstract void HandleBackupRequestInternal(String[] ids);
		protected abstract void HandleBackupRequestInternal(BackupConts.PushArrayItem[] ids);
		protected abstract void HandleBackupRequestInternal(BackupConts.PushArrayItem[] ids, String ip, JObject data);

		public abstract void OnFetchResult(String id, int err, long size, Stream stream);
		public abstract void OnFetchResult(String name, String id, int err, long size, Stream stream);
	}

	/// <summary>
	/// Adds saving to disk: the constructor fixes the device's save folder once and also keeps a
	/// second folder path built from the remote nickname, which the existence check in the IP-based
	/// overload accepts as well.
	/// </summary>
	public abstract class MediaReceiver : IReceiver
	{
		private String mediaSavedPath;
		private String oldmediaSavedPath;
		public MediaReceiver(String dev, IReceiverCallback cb)
			: base(dev, cb)
		{
			String backupFolder = RalteroFolderManager.SubFolder["Backup"];
			// dev must have at least four characters or Substring throws. Example: nick "Phone",
			// platform "Android" and dev "12345678" give "Phone_1234" and "Android_1234".
			String DevFolerName = this.History.RemoteNick + "_" + dev.Substring(0, 4);
			String PlatDevFolerName = this.History.RemotePlatform + "_" + dev.Substring(0, 4);
			// This runs the subclass override before the subclass constructor body, so
			// GetSavedPath must not rely on anything that constructor sets.
			this.mediaSavedPath = this.GetSavedPath(PlatDevFolerName);
			this.oldmediaSavedPath = backupFolder.TrimEnd('\\') + "\\" + DevFolerName + "\\" + this.GetMediaType();
			Logger.Instance.Debug(string.Format("******** Here to get contact dev: {0}; and substring {1} ********", dev, dev.Substring(0, 4)));
		}

		public abstract String GetSavedPath(String dev);
		public abstract String GetMediaType();

		// the label from the WPF resources; where WPF is absent (Mono) there is none
		private static String BackupLabel(String key)
		{
			// FindResourceString is a separate method so that a missing WPF assembly surfaces as
			// FileNotFoundException when that method is JIT-compiled, which happens inside this
			// try rather than when the caller is compiled.
			try {
				return FindResourceString(key);
			} catch (FileNotFoundException) {
				return null;
			}
		}

		private static String FindResourceString(String key)
		{
			// Gives null when the key is absent or its resource is not a string.
			return System.Windows.Application.Current.TryFindResource(key) as String;
		}

		private static bool IsInsideFolder(String folder, String path)
		{
			// Both paths go through GetFullPath so ".." segments are resolved first, and the
			// trailing backslash stops "C:\B\photo2\x" counting as inside "C:\B\photo". Example:
			// "C:\B\photo\..\x.jpg" resolves to "C:\B\x.jpg", which is outside. An empty folder
			// means the current drive's root.
			String baseFull = Path.GetFullPath((String.IsNullOrEmpty(folder) ? "\\" : folder).TrimEnd('\\') + "\\");
			String full = Path.GetFullPath(path);
			return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
		}

		protected override void HandleBackupRequestInternal(String[] ids)
		{
			for (int i = 0; i < ids.Length; i++) {
				bool exist = false;
				exist = DmBackupData.Instance.IsBackupItemExist(this.remoteDevice, ids[i]);
				// Items already in DmBackupData count as done at once; the rest are requested
				// through the callback, and their data arrives later in OnFetchResult.
				if (exist) {
					this.OnProgress(ids[i], 100, "exist");
				} else {
					this.FetchData(ids[i]);
				}
			}
		}

		protected override void HandleBackupRequestInternal(BackupConts.PushArrayItem[] ids)
		{
			// Counted in items, so TotalBytes below holds the item count too.
			this.FileNum = ids.Length;

			this.History.TargetPath = this.mediaSavedPath;
			this.History.TotalBytes = FileNum;
			String media = this.GetMediaType();
			switch (media) {
				case "photo":
					this.History.FileName = BackupLabel("photoBackup");
					break;
				case "music":
					this.History.FileName = BackupLabel("audioBackup");
					break;
				case "video":
					this.History.FileName = BackupLabel("videoBackup");
					break;
				case "app":
					this.History.FileName = BackupLabel("appBackup");
					break;
				case "contacts":
					this.History.FileName = BackupLabel("contactBackup");
					break;
				case "sms":
					this.History.FileName = BackupLabel("smsBackup");
					break;
			}
			this.History.Key = this.History.FileName;
			// The history row is inserted before any item is processed; an item already present
			// can finish the batch at once, and OnProgress then passes this history to UpdateTask.
			SQLiteDBHelper.Instance.InsertTransfer(this.History);

			for (int i = 0; i < ids.Length; i++) {
				bool exist = false;
				exist = DmBackupData.Instance.IsBackupItemExist(this.remoteDevice, ids[i].id);
				if (exist) {
					this.OnProgress(ids[i].name, 100, "exist");
				} else {
					this.FetchData(ids[i]);
				}
			}
			
		}

		protected override void HandleBackupRequestInternal(BackupConts.PushArrayItem[] ids, String ip, JObject data)
		{
			//send FunctionId = 13007; backup_to_i_target

			DmUserHandle userhandle = DmUserHandleManager.Instance.FindUserByIpAddress(ip);
			// With no handle for the IP nothing is sent and no item is reported, so the names
			// placed in leftFiles stay pending.
			if (userhandle == null) {
				Logger.Instance.Error("Backup complete to a empty user,do not send it");
				return;
			}
			this.FileNum = ids.Length;

			this.History.TargetPath = this.mediaSavedPath;
			this.History.TotalBytes = FileNum;
			String media = this.GetMediaType();
			switch (media) {
				case "photo":
					this.History.FileName = BackupLabel("photoBackup");
					break;
				case "music":
					this.History.FileName = BackupLabel("audioBackup");
					break;
				case "video":
					this.History.FileName = BackupLabel("videoBackup");
					break;
				case "app":
					this.History.FileName = BackupLabel("appBackup");
					break;
				case "contacts":
					this.History.FileName = BackupLabel("contactBackup");
					break;
				case "sms":
					this.History.FileName = BackupLabel("smsBackup");
					break;
			}
			this.History.Key = this.History.FileName;
			JArray DataArray = new JArray();
			List<String> AllData = new List<string>();
			AllData = DmBackupData.Instance.GetAllData(this.remoteDevice);
			for (int i = 0; i < ids.Length; i++) {
				bool exist = false;
				String existName = ids[i].name;
				String exsitPath = "";
				String exsitOldPath = "";
				// Flag "Y" looks in the default save folders; otherwise the custom folder (first
				// set to the Backup folder when empty or "N/A") replaces the Backup root. Example:
				// Backup "C:\B", save path "C:\B\Android_1234\photo", custom "D:\X" and name
				// "\a.jpg" give "D:\X\Android_1234\photo\a.jpg".
				String allFolder = IniFile.Instance.GetDefaultfoldFlag();
				if (allFolder.Equals("Y")) {
					exsitPath = this.mediaSavedPath.TrimEnd('\\') + "\\" + existName.TrimStart('\\').TrimEnd('\\');
					exsitOldPath = this.oldmediaSavedPath.TrimEnd('\\') + "\\"  + existName.TrimStart('\\').TrimEnd('\\');
				} else {
					String customFolder = IniFile.Instance.GetCustomfold();
					if (customFolder == null || customFolder.Equals("") || customFolder.Equals("N/A")) {
						IniFile.Instance.SetCustomfold(RalteroFolderManager.SubFolder["Backup"]);
					}
					exsitPath = IniFile.Instance.GetCustomfold().TrimEnd('\\') + "\\" + this.mediaSavedPath.Replace(RalteroFolderManager.SubFolder["Backup"], "").TrimStart('\\').TrimEnd('\\') + "\\" + existName.TrimStart('\\').TrimEnd('\\');
					exsitOldPath = IniFile.Instance.GetCustomfold().TrimEnd('\\') + "\\" + this.oldmediaSavedPath.Replace(RalteroFolderManager.SubFolder["Backup"], "").TrimStart('\\').TrimEnd('\\') + "\\" +  existName.TrimStart('\\').TrimEnd('\\');
				}

				// A hit on either the platform-based or the nickname-based path counts;
				// List.Contains compares whole strings exactly and case-sensitively.
				exist = AllData.Contains(exsitPath) || AllData.Contains(exsitOldPath);
				if (exist) {
					Logger.Instance.Debug(string.Format("file exist!  dev: {0}, filepath: {1}",this.remoteDevice,exsitPath));
					this.OnProgress(ids[i].name, 100, "exist");
				} else {
					Logger.Instance.Debug(string.Format("file not exist!  dev: {0}, filepath: {1}", this.remoteDevice, exsitPath));
					JObject idname = new JObject();
					idname.Add("name", ids[i].name);
					idname.Add("id", ids[i].id);
					// Missing items are not fetched here; they only go into the reply built below.
					DataArray.Add(idname);
				}
			}
			// The reply uses the phone-side type names: contacts becomes contact, video becomes
			// movie and photo becomes image; the others go out unchanged.
			if (media.Equals("contacts")) {
				media = "contact";
			} else if (media.Equals("video")) {
				media = "movie";
			} else if (media.Equals("photo")) {
				media = "image";
			}

			JArray arrayArray = new JArray();
			JObject clientItem = new JObject();
			clientItem.Add("ids", DataArray);
			clientItem.Add("type", media);
			arrayArray.Add(clientItem);
			// data is changed in place, so the caller's JObject becomes the outgoing message.
			JObject sendData = data;
			// Reuses the request object as the reply: from and to swap, device takes the old from.
			JToken sender = sendData["from"];
			sendData["from"] = sendData["to"];
			sendData["to"] = sendData["device"];
			sendData["device"] = sender;
			sendData["array"] = arrayArray;
			sendData["function"] = "13007";

			NetworkManager.Instance.SendBackupMessage(sendData, userhandle, 0);
		}

		public override void OnFetchResult(String name, String id, int err, long size, Stream stream)
		{
			Logger.Instance.Error(string.Format("fetch {0}: error {1},  size {2}", name, err, size));

			// The 50 report only reaches the callback; leftFiles changes only at 100 or on error.
			this.OnProgress(name, 50, "receiving ...");

			FileStream fOut = null;
			DmBackupItem backup = new DmBackupItem();
			backup.RemoteDeviceId = this.remoteDevice;
			backup.FileName = name;
			backup.MediaId = id;
			backup.FileSize = size;
			backup.FileType = this.GetMediaType();
			//saved file
			String targetPath = mediaSavedPath + "\\" + name;
			// Contacts and SMS get a timestamp suffix so repeated backups don't overwrite one
			// another. Everything after the first dot of the name is dropped. For example, "a.b.vcf"
			// becomes "a_20240101120000.xml".
			if (backup.FileType.Equals("contacts") || backup.FileType.Equals("sms")) {
				DateTime nowTime = DateTime.Now;
				String timeString = String.Format ("{0:0000}{1:00}{2:00}{3:00}{4:00}{5:00}",  
					nowTime.Year, nowTime.Month, nowTime.Day, nowTime.Hour, nowTime.Minute, nowTime.Second);
				String tmTargetPath = mediaSavedPath + "\\" + name.Split('.')[0];
				targetPath = tmTargetPath + "_" + timeString + ".xml";
			}
			backup.TargetPath = targetPath;

			if (err == 0) {
				byte[] buffer = new byte[102400];

				try {
					// Rejects names such as "..\x" that resolve outside the save folder; the
					// IOException is caught below and becomes OnError for this name.
					if (!IsInsideFolder(mediaSavedPath, targetPath)) {
						throw new IOException("invalid file name: " + name);
					}
					// Create truncates an old file of the same name.
					fOut = new FileStream(targetPath, FileMode.Create);

					int bytesRead = 0;
					int bufLength = buffer.Length;
					long dataLen = 0;
					// Copies in 102400-byte chunks until at least size bytes are written or Read
					// returns 0; the last chunk can take the total past size, and a stream that
					// ends early leaves the partial file on disk and reports "transfer not
					// complete".
					do {
						bytesRead = stream.Read(buffer, 0, bufLength);
						if (bytesRead <= 0) {
							break;
						}

						fOut.Write(buffer, 0, bytesRead);

						dataLen += bytesRead;
					} while (dataLen < size);

					if (dataLen >= size) {
						// Progress is reported before the item is stored, so for the last file
						// OnRecvComplete fires before InsertBackupItem runs.
						this.OnProgress(name, 100, "ok");
						backup.BackupTime = Utilities.CurrentTimeMillis();
						DmBackupData.Instance.InsertBackupItem(backup);
						History.TransferBytes = this.FileNum - leftFiles.Count;
					} else {
						this.OnError(name, "transfer not complete");
					}
					fOut.Close();
				} catch (Exception e) {
					Logger.Instance.Error(e.StackTrace);
					if (fOut != null) {
						fOut.Close();
					}
					this.OnError(name, e.Message);
				}

			} else {
				this.OnError(name, "On fetch request error");
			}
		}

		/// <summary>
		/// Uses the last "/"-separated segment of id as the file name. A non-zero err reports an
		/// error for that file.
		/// </summary>
		public override void OnFetchResult(String id, int err, long size, Stream stream)
		{
			Logger.Instance.Error(string.Format("fetch {0}: error {1},  size {2}", id, err, size));

			this.OnProgress(id, 50, "receiving ...");

			FileStream fOut = null;
			DmBackupItem backup = new DmBackupItem();
			backup.RemoteDeviceId = this.remoteDevice;
			// The whole id, path included, becomes FileName, and MediaId is left unset.
			backup.FileName = id;
			backup.FileSize = size;
			//saved file
			int fileNameIndex = id.LastIndexOf("/");
			String saveFileName = id.Substring(fileNameIndex + 1);
			String targetPath = mediaSavedPath + "\\" + saveFileName;
			backup.FileType = this.GetMediaType();
			backup.TargetPath = targetPath;
			if (err == 0) {
				byte[] buffer = new byte[102400];

				try {
					if (!IsInsideFolder(mediaSavedPath, targetPath)) {
						throw new IOException("invalid file name: " + id);
					}
					fOut = new FileStream(targetPath, FileMode.Create);

					int bytesRead = 0;
					int bufLength = buffer.Length;
					long dataLen = 0;
					do {
						bytesRead = stream.Read(buffer, 0, bufLength);
						if (bytesRead <= 0) {
							break;
						}

						fOut.Write(buffer, 0, bytesRead);

						dataLen += bytesRead;
					} while (dataLen < size);

					if (dataLen >= size) {
						this.OnProgress(id, 100, "ok");
						backup.BackupTime = Utilities.CurrentTimeMillis();
						DmBackupData.Instance.InsertBackupItem(backup);
					} else {
						this.OnError(id, "transfer not complete");
					}
					fOut.Close();
				} catch (Exception e) {
					Logger.Instance.Error(e.StackTrace);
					if (fOut != null) {
						fOut.Close();
					}
					this.OnError(id, e.Message);
				}

			} else {
				this.OnError(id, "On fetch request error");
			}
		}
	}
}
