using System.Collections.Generic;
using FenbeRia;

namespace PrileVan
{
    /// <summary>
    /// Stop, restart or delete one transfer; a hosting state marks it as sent by the host.
    /// </summary>
    public class UICmdTransfer : UICmd
    {
        public UICmdTransfer(DmTransferHistory history, TransferCmdType cmd) : base(UICmdType.TransferMessage)
        {
            var curParameters = new Dictionary<string, object>();
            curParameters[UICmdParametersKey.TransferHistory] = history;
            curParameters[UICmdParametersKey.TransferMessageCmd] = (int)cmd;
            curParameters[UICmdParametersKey.TransferMessageAsHost] = false;
            Parameters = curParameters;
            ExecutionDelegate = new UICmdExecutionDelegate(UICmdDelegates.HandleTransferAction);
        }
    }

    /// <summary>
    /// Grant or refuse a login request
    /// </summary>
    public class UICmdLoginResponse : UICmd
    {
        public UICmdLoginResponse(DmTcpPacket loginPkt, bool granted) : base(UICmdType.LoginResponse)
        {
            var curParameters = new Dictionary<string, object>();
            curParameters[UICmdParametersKey.LoginPkt] = loginPkt;
            curParameters[UICmdParametersKey.LoginGranted] = granted;
            Parameters = curParameters;
            ExecutionDelegate = new UICmdExecutionDelegate(UICmdDelegates.HandleLoginRequest);
        }
    }
}
