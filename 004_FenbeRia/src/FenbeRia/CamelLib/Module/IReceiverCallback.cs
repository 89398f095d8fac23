namespace FenbeRia.CamelLib.Module
{
    /// <summary>
    /// What a receiver reports to its owner (Camel or BackupManager) and asks it to fetch.
    /// </summary>
    public interface IReceiverCallback
    {
        void OnRecvError(IReceiver m, string id, string msg);
        void OnRecvProgress(IReceiver m, string id, int percent, string msg);
        void OnRecvComplete(IReceiver m, string[] errFiles);
        void FetchData(IReceiver m, string id);
        void FetchData(IReceiver m, BackupConts.PushArrayItem item);
    }
}
