/*
 * Builds UI command objects. Each constructor packs its arguments into a dictionary under
 * UICmdParametersKey names, stores it as Parameters, and points ExecutionDelegate at the matching
 * UICmdDelegates method, which reads the same keys back. A key written here that the delegate does
 * not find makes its lookup throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenbeRia;

namespace PrileVan
{
    /// <summary>
    /// Group response
    /// </summary>
    public class UICmdGroupResponse : UICmd
    {
        /// <summary>
        /// The user and ack flag are stored for GroupResponse.
        /// </summary>
        public UICmdGroupResponse(object user, bool isAck) : base(UICmdType.GroupResponse)
        {
            var curParameters = new Dictionary<string, object>();
            curParameters[UICmdParametersKey.GroupResponseUser] = user;
            curParameters[UICmdParametersKey.GroupResponseIsAck] = isAck;

            Parameters = curParameters;
            ExecutionDelegate = new UICmdExecutionDelegate(UICmdDelegates.GroupResponse); ;
        }
    }


    /// <summary>
    /// Evict user from remote user list
    /// </summary>
    public class UICmdEvictUser : UICmd
    {
        /// <summary>
        /// EvictUser reads the target back under EvictTarget and hands it to the current state.
        /// </summary>
        public UICmdEvictUser(DmUserHandle target) : base(UICmdType.EvictUser)
        {
            var curParameters = new Dictionary<string, object>();
            curParameters[UICmdParametersKey.EvictTarget] = target;
            Parameters = curParameters;
            ExecutionDelegate = new UICmdExecutionDelegate(UICmdDelegates.EvictUser); ;
        }
    }



    /// <summary>
    /// Send chat message
    /// </summary>
    public class UICmdSendChatMsg : UICmd
    {



        /// <summary>
        /// Type and subtype are stored boxed as int, and SendChatMsg unboxes them with int casts,
        /// so both sides must keep int.
        /// </summary>
        public UICmdSendChatMsg(string content, int type, int subtype) : base(UICmdType.SendChatMsg)
        {
            var curParameters = new Dictionary<string, object>();
            curParameters[UICmdParametersKey.Content] = content;
            curParameters[UICmdParametersKey.Type] = type;
            curParameters[UICmdParametersKey.Subtype] = subtype;
            Parameters = curParameters;
            ExecutionDelegate = new UICmdExecutionDelegate(UICmdDelegates.SendChatMsg);
        }
    }

    /// <summary>
    /// Send folder to remote / host
    /// </summary>
    public class UICmdSendDir : UICmd
    {
        /// <summary>
        /// The path is stored under SendDirPath for the SendDir delegate.
        /// </summary>
        public UICmdSendDir(string path) : base(UICmdType.SendDir)
        {
            var curParameters = new Dictionary<string, object>();
            curParameters[UICmdParametersKey.SendDirPath] = path;
            Parameters = curParameters;
            ExecutionDelegate = new UICmdExecutionDelegate(UICmdDelegates.SendDir);
        }
    }
}
