namespace FenbeRia.BackupManager
{
    // a history row is written once a file is received whole
    public enum BackupFileStatus
    {
        BackupComplete
    }
}
