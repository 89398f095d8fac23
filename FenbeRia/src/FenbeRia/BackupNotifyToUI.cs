using System;

namespace FenbeRia
{
    /// <summary>
    /// Tells the window about transfers deleted behind its back (no room on the disk, a folder
    /// that cannot be made). The window sets OnDeleteCmdExcute.
    /// </summary>
    public class BackupNotifyToUI
    {
        private static readonly BackupNotifyToUI instance = new BackupNotifyToUI();
        public static BackupNotifyToUI Instance
        {
            get { return instance; }
        }

        public Action OnDeleteCmdExcute = delegate { };

        /// <summary>
        /// The transfer cannot be written where it should go: it is deleted and the window told.
        /// </summary>
        public void OnDeleteTransfer(DmTransferHistory history)
        {
            DmTransferManager.Instance.DeleteTask(history, true);
            OnDeleteCmdExcute.Invoke();
        }
    }
}
