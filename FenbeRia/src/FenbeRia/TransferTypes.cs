namespace FenbeRia
{
    /// <summary>
    /// Stored as an integer in the history table (int_field3).
    /// tt_recv, RecvFile and ReceiveOriented are the names other files use for ReceiveFile.
    /// </summary>
    public enum TransferType
    {
        ReceiveFile,
        SendFile,
        DownloadFromInternet,
        DownloadFromRemoteDevice,
        tt_recv = ReceiveFile,
        RecvFile = ReceiveFile,
        ReceiveOriented = ReceiveFile
    }

    /// <summary>
    /// Stored as an integer in the history table (int_field1). Transfered is the name the engine
    /// uses for Success.
    /// </summary>
    public enum TransferStatus
    {
        Unknown,
        Idle,
        Wait,
        InQueue,
        Running,
        Paused,
        Success,
        Failed,
        FatalError,
        DisConnect,
        Delete,
        Cancel,
        Transfered = Success
    }

    public enum TransferDirection
    {
        SendChat,
        RecvChat
    }
}
