/*
 * Wraps a UI command as a type, an opaque parameter object and an optional delegate. Execute runs
 * the delegate on the parameters and stores its boolean result, which stays false when no delegate
 * is set. UICmdParametersKey holds string key constants, grouped under comments by command.
 */
using System;
using System.Windows.Threading;

namespace PrileVan
{
    public class UICmd
    {
        public UICmdType Type { get; set; }
        public object Parameters { get; set; }
        public bool Result { get; set; }

        public UICmdExecutionDelegate ExecutionDelegate { get; set; }

        public UICmd(UICmdType type, object parameters = null, UICmdExecutionDelegate delegator = null)
        {
            Type = type;
            Parameters = parameters;
            ExecutionDelegate = delegator;
            Result = false;
        }

        /// <summary>
        /// Virtual, so a subclass can replace the delegate call. With a delegate set, each call
        /// overwrites Result; without one, Result keeps its last value.
        /// </summary>
        public virtual void Execute()
        {
            if (null != ExecutionDelegate)
            {
                Result = ExecutionDelegate(Parameters);
            }
        }
    }

    static public class UICmdParametersKey
    {
        public static readonly string TransitionID = "ID";
        public static readonly string TransitionReason = "REASON";
        public static readonly string TransitionVar = "VAR";

        // for CmdSendFile
        public static readonly string SendFilePath = "PATH";
        public static readonly string SendFileAsHost = "ISHOST";
        public static readonly string SendFileTarget = "TARGET";

        // for CmdEvictMember
        public static readonly string EvictTarget = "TARGET";

        // for CmdSendDir
        public static readonly string SendDirPath = "PATH";
        /// <summary>
        /// The SendDir keys have the same strings as the SendFile keys (PATH, ISHOST, TARGET), and
        /// EvictTarget is also TARGET, so one parameter set cannot hold values for two of these
        /// commands under distinct names.
        /// </summary>
        public static readonly string SendDirAsHost = "ISHOST";
        public static readonly string SendDirTarget = "TARGET";

        // for CmdGroup
        public static readonly string GroupResponseUser = "USER";
        /// <summary>
        /// GroupResponseIsAck uses the same ISHOST string as the send keys, even though its name
        /// refers to an acknowledgement.
        /// </summary>
        public static readonly string GroupResponseIsAck = "ISHOST";

        // for CmdTransferHistory
        public static readonly string TransferHistory = "HISTROY";

        // for CmdTransferMessage
        public static readonly string TransferMessageCmd = "CMD";
        public static readonly string TransferMessageAsHost = "ISHOST";

        // for CmdSendLoginPkt
        public static readonly string LoginPkt = "PACKET";

        // for CmdGroupProtocol
        public static readonly string LoginGranted = "GRANTED";
        public static readonly string Content = "content";
        public static readonly string Type = "type";
        public static readonly string Subtype = "subtype";
    }
}
