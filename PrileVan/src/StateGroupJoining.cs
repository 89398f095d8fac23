/*
 * Client side of a pending login to a host's group. An accepted grant fills the shared user list,
 * records the host as RemoteHost, sends a login confirmation and lets the subclass move to its
 * joined state. A refusal, a null packet or an unreadable or host-less grant moves to Failed, with
 * connectingHostName as the transition value.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using FenbeRia;
using Newtonsoft.Json.Linq;
using System.Windows.Threading;

namespace PrileVan
{
    /// <summary>
    /// 正在加入热点
    /// </summary>
    public abstract class StateGroupJoining : State
    {
        /// <summary>
        /// Called only after SendLoginConfirmationToHost, so the subclass's joined state begins
        /// once the confirmation has been handed to the network.
        /// </summary>
        protected abstract void TransitionToJoinedState();

        /// <summary>
        /// Starts empty and is passed as the transition value on every failure path below.
        /// </summary>
        protected string connectingHostName = "";

        public StateGroupJoining(StateID id, IStateContext stateContext)
            : base(id, stateContext)
        {
        }

        public override void Entry(StateTransitionCause cause, object var)
        {
            base.Entry(cause, var);
        }

        public override void HandleMessage(StateMessage message, object var)
        {
            switch (message)
            {
                case StateMessage.UserQuit:
                    {
                        Transition(StateID.Idle, StateTransitionCause.UserQuitGroup);
                    }
                    break;
                case StateMessage.LoginAckRespReceived:
                    {
                        DmTcpPacket packet = var as DmTcpPacket;
                        // The true argument marks the group as a hotspot group, so the host entry
                        // gets the HOST_HOTSPOT type.
                        if (packet != null
                            && HandleAckLoginRespFromHost(packet, true))
                        {
                            // RemoteHost was set just above by HandleAckLoginRespFromHost, and the
                            // confirmation uses it for its target and source addresses.
                            SendLoginConfirmationToHost();
                            TransitionToJoinedState();
                        }
                        else
                        {
                            Transition(StateID.Failed, StateTransitionCause.JoinGroupAckError, connectingHostName);
                        }
                    }
                    break;
                case StateMessage.LoginNackRespReceived:
                    {
                        DmTcpPacket packet = var as DmTcpPacket;
                        if (packet == null)
                        {
                            Transition(StateID.Failed, StateTransitionCause.JoinGroupNackError, connectingHostName);
                        }
                        else
                        {
                            // The reason code is only logged. Every refusal that carries a packet
                            // ends as JoinGroupRejected, whatever its value.
                            int reason = HandleNackLoginRespFromHost(packet);
                            Logger.Instance.Info("join group rejected. reason=" + reason);
                            Transition(StateID.Failed, StateTransitionCause.JoinGroupRejected, connectingHostName);
                        }
                    }
                    break;
                // Login requests and grants are deliberately ignored while this client is itself
                // joining.
                case StateMessage.LoginReqReceived:
                case StateMessage.LoginReqGranted:
                    break;
            }
        }

        /// <summary>
        /// Fills the user list from a granted reply; a list without the host (the sender) counts as
        /// failure, so a grant must include at least the host.
        /// </summary>
        protected bool HandleAckLoginRespFromHost(DmTcpPacket packet, bool isHotspotGroup)
        {
            try
            {
                bool groupJoined = false;
                JObject resp = JObject.Parse(packet.MetaData);
                if ((bool)resp["isGranted"])
                {
                    Logger.Instance.Debug("Login request granted by host");
                    JArray userList = (JArray)resp["userList"];
                    // An empty user list fails immediately. A grant whose list has no entry from
                    // the sender also returns false, because groupJoined stays false.
                    if (userList.Count <= 0)
                    {
                        return false;
                    }

                    for (int i = 0; i < userList.Count; i++)
                    {
                        // Each list element is a JSON string holding a user object, so it is
                        // parsed again rather than cast to JObject.
                        DmUserHandle user = new DmUserHandle(JObject.Parse((string)userList[i]));
                        user.Role = DmUserHandle.MEMBER_ROLE.MEMBER_ROLE_NORMAL;

                        // The host is recognised by matching the entry's IP text with the packet's
                        // sender address. It is inserted at index 0 so it heads the user list;
                        // every other entry is appended as a normal member.
                        if (user.IpAddr.Equals(packet.SenderIp.ToString()))
                        {
                            Logger.Instance.Debug("Host username: " + user.DecodedName + ", IP: " + user.IpAddr);
                            user.Type = isHotspotGroup ? DmUserHandle.MEMBER_TYPE.HOST_HOTSPOT : DmUserHandle.MEMBER_TYPE.HOST;
                            DmUserHandleManager.Instance.RemoteHost = user;
                            DmUserHandleManager.Instance.AddUser(0, user);
                            groupJoined = true;
                        }
                        else
                        {
                            Logger.Instance.Debug("Group member username: " + user.DecodedName + ", IP: " + user.IpAddr);
                            user.Type = DmUserHandle.MEMBER_TYPE.NORMAL_HOTSPOT_MEMBER;
                            DmUserHandleManager.Instance.AddUser(user);
                        }
                    }
                }

                return groupJoined;
            }
            catch (Exception e)
            {
                Logger.Instance.Debug("Exception caught, " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the host's reason code for a refused login. It returns -1 when the reply says
        /// granted or cannot be read.
        /// </summary>
        protected int HandleNackLoginRespFromHost(DmTcpPacket packet)
        {
            try
            {
                int reason = -1;
                JObject resp = JObject.Parse(packet.MetaData);
                if (!(bool)resp["isGranted"])
                {
                    reason = (int)resp["reason"];
                }
                return reason;
            }
            catch (Exception e)
            {
                Logger.Instance.Debug("Exception caught, " + e.Message);
                return -1;
            }
        }

        /// <summary>
        /// Sends a ConfirmLogin handshake with no user content to RemoteHost, choosing the local
        /// source address from the host's address. Failures are only logged, and the caller still
        /// moves to the joined state.
        /// </summary>
        protected void SendLoginConfirmationToHost()
        {
            try
            {
                var jsonObj = new JObject();
                jsonObj.Add("command", "ConfirmLogin");

                string jsonStr = jsonObj.ToString();
                byte[] jsonContent = Encoding.UTF8.GetBytes(jsonStr);

                DmPacketHeader header = new DmPacketHeader();
                header.CmdType = (byte)DmTcpCmdType.DM_CMD_HANDSHAKE;
                header.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
                header.DataLen = jsonContent.Length;
                header.IpAddr = Utilities.IPGen(IPAddress.Parse(DmUserHandleManager.Instance.RemoteHost.IpAddr));

                DmTcpPacket packet = new DmTcpPacket(
                    LocalIpManager.Instance.ChooseLocalIpByRemote(IPAddress.Parse(DmUserHandleManager.Instance.RemoteHost.IpAddr)),
                    IPAddress.Parse(DmUserHandleManager.Instance.RemoteHost.IpAddr),
                    header,
                    jsonStr);

                NetworkManager.Instance.DoSendCommandToHost(packet);
            }
            catch (Exception e)
            {
                Logger.Instance.Debug("Exception caught, " + e.Message);
            }
        }
    }
}
