namespace FenbeRia
{
    /// <summary>
    /// Stored as an integer in the history table (int_field3).
    /// </summary>
    public enum TransferType
    {
        ReceiveFile,
        SendFile,
        DownloadFromInternet,
        DownloadFromRemoteDevice
    }

    /// <summary>
    /// Stored as an integer in the history table (int_field1).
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
        Cancel
    }

    public enum TransferDirection
    {
        SendChat,
        RecvChat
    }
}
