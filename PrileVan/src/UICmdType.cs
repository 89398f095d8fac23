/*
 * Names the kinds of UI command and the delegate that runs one, which receives the command's
 * parameters and returns whether it succeeded.
 */
namespace PrileVan
{
    public enum UICmdType
    {
        Transition,
        SendFile,
        SendDir,
        SendChatMsg,
        EvictUser,
        GroupResponse,
        TransferMessage,
        LoginResponse
    }

    public delegate bool UICmdExecutionDelegate(object parameters);

    /// <summary>
    /// The command codes UICmdDelegates reads under TransferMessageCmd.
    /// </summary>
    public enum TransferCmdType
    {
        Delete = 2,
        Stop = 3,
        Restart = 101,
        DeleteAll = 1001
    }
}
