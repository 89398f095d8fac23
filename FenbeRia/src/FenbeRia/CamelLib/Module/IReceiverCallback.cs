using System;

namespace FenbeRia.CamelLib.Module  {
	/// <summary>
	/// What a receiver reports to its owner (Camel or BackupManager) and asks it to fetch.
	/// </summary>
	public interface IReceiverCallback {
		void OnRecvError(IReceiver m, String id, String msg);
		void OnRecvProgress(IReceiver m, String id, int percent, String msg);
		void OnRecvComplete(IReceiver m, String[] errFiles);
		void FetchData(IReceiver m, String id);
		void FetchData(IReceiver m, BackupConts.PushArrayItem item);
	}
}
