using System;

namespace FenbeRia.CamelLib.Module  {
	/// <summary>
	/// What a receiver reports to its owner (Camel or BackupManager) and asks it to fetch.
	/// </summary>
	public interface IReceiverCallback {
		void OnRecvError(IReceiver receiver, String id, String msg);
		void OnRecvProgress(IReceiver receiver, String id, int percent, String msg);
		void OnRecvComplete(IReceiver receiver, String[] errFiles);
		void FetchData(IReceiver receiver, String id);
		void FetchData(IReceiver receiver, BackupConts.PushArrayItem item);
	}
}
