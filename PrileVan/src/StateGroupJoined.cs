/*
 * Client side of a joined group. On entry a 10-second timer starts; each tick both sends a client
 * heartbeat to the host and counts one tick without a host heartbeat. Exit tears the session down.
 * HandleMessage dispatches incoming packets: a heartbeat matching the host resets the miss
 * counter; quit, host logout, eviction, a foreign heartbeat and some null payloads move to Idle;
 * membership updates edit the shared DmUserHandleManager list. DmUserHandleManager.RemoteHost is
 * read by the heartbeat check, the logout check and both send paths.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.ComponentModel;
using System.Timers;
using FenbeRia;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Windows.Threading;
using System.Net.Sockets;


namespace PrileVan
{
    /// <summary>
    /// 成功加入热点的状态
    /// </summary>
    public abstract class StateGroupJoined : StateGroupConnected
    {
        /// <summary>
        /// Counts timer ticks since the last accepted host heartbeat. It is reset on entry and by
        /// ReceivedHostHeartBeat, and the group is left once the count exceeds 4.
        /// </summary>
        protected int missHeartBeatCount;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread when no synchronizing object
        /// is set. TimerElapsed may therefore run on a different thread from HandleMessage, and
        /// both touch missHeartBeatCount.
        /// </summary>
        protected System.Timers.Timer timer;
        protected List<BackgroundWorker> httpDownloadWorkers;

        /// <summary>
        /// The timer is built once per state object and only enabled in Entry, so no heartbeat goes
        /// out before the state is entered.
        /// </summary>
        public StateGroupJoined(StateID id, IStateContext stateContext)
            : base(id, stateContext)
        {
            missHeartBeatCount = 0;
            timer = new System.Timers.Timer();
            timer.Interval = 1000 * 10; //10秒
            timer.Elapsed += new ElapsedEventHandler(TimerElapsed);
            httpDownloadWorkers = new List<BackgroundWorker>();
        }

        public override void Entry(StateTransitionCause cause, object var)
        {
            base.Entry(cause, var);
            // The counter is reset before the timer is enabled, so ticks left over from an earlier
            // visit to this state cannot count against the new session.
            missHeartBeatCount = 0;
            timer.Enabled = true;

            Engine.Instance.DoBringWindowToTop();
        }

        public override void Exit(StateTransitionCause cause, object var)
        {
            base.Exit(cause, var);

            // The order matters. The timer stops first, so no heartbeat is sent during teardown.
            // The logout goes to RemoteHost before the user manager is cleared, because
            // SendLogoutMsgToHost still needs that host and the local-user lookup. The network
            // client stops only after the logout packet has been handed to it.
            timer.Enabled = false;
            DmTransferManager.Instance.DisconnectAllTask();
            SendLogoutMsgToHost(DmUserHandleManager.Instance.RemoteHost);
            DmUserHandleManager.Instance.Clear();
            NetworkManager.Instance.StopClient();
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
                case StateMessage.HostHeartBeatReceived:
                    {
                        DmTcpPacket packet = var as DmTcpPacket;
                        // A heartbeat counts only when its commandContent describes the same user
                        // as RemoteHost. An unreadable heartbeat, or one that describes someone
                        // else, is treated as losing the host and quits to Idle.
                        if (packet != null && HandleHeartBeatFromHost(packet))
                        {
                            ReceivedHostHeartBeat();
                        }
                        else
                        {
                            Transition(StateID.Idle, StateTransitionCause.UserQuitGroup);
                        }
                    }
                    break;
                case StateMessage.LogoutReceived:
                    {
                        DmTcpPacket packet = var as DmTcpPacket;
                        if (packet == null)
                        {
                            Transition(StateID.Idle, StateTransitionCause.UserQuitGroup);
                        }
                        else
                        {
                            Engine.Instance.DoBringWindowToTop();

                            // A logout from another member is ignored here; only a logout whose
                            // sender data matches RemoteHost dismisses the group.
                            if (HasHostLoggedOut(packet))
                            {
                                Logger.Instance.Info("Group dismissed by host");
                                Transition(StateID.Idle, StateTransitionCause.UserQuitGroup);
                            }
                        }
                    }
                    break;
                case StateMessage.UserProtocolMsgReceived:
                    {
                        DmTcpPacket packet = var as DmTcpPacket;
                        if (packet == null)
                        {
                            Logger.Instance.Info("DmTcpPacket is null");
                        }
                        else
                        {
                            Engine.Instance.DoBringWindowToTop();

                            HandleUserProtocolMsg(packet);
                        }
                    }
                    break;
                case StateMessage.FspMsgReceived:
                    {
                        DmTcpPacket packet = var as DmTcpPacket;
                        if (packet == null)
                        {
                            // This break is inside the case braces and leaves the whole switch, so
                            // a null FSP packet is dropped without logging.
                            break;
                        }
                        HandleFspMsg(packet);
                    }
                    break;
                case StateMessage.FwdMsgReceived:
                    {
                        DmTcpPacket packet = var as DmTcpPacket;
                        if (packet == null)
                        {
                            Logger.Instance.Info("Error occurs while handling Chat message");
                            Transition(StateID.Idle, StateTransitionCause.CommonError);
                        }
                        else
                        {
                            string metaJson = packet.MetaData;
                            JObject meta = JObject.Parse(metaJson);
                            // Only forwarded messages whose metadata has a top-level chat property
                            // reach the chat handler; other forwarded messages are ignored.
                            if (meta == null)
                            {
                                Logger.Instance.Error("Message is empty.");
                            }
                            else if (null != meta.Property("chat"))
                            {
                                HandleChatMsg(packet);
                            }
                        }
                    }
                    break;
                case StateMessage.ChatMsgReceived:
                    {
                        DmTcpPacket packet = var as DmTcpPacket;
                        if (packet == null)
                        {
                            Logger.Instance.Info("Error occurs while handling Chat message");
                            Transition(StateID.Idle, StateTransitionCause.CommonError);
                        }
                        else
                        {
                            HandleChatMsg(packet);
                        }
                    }
                    break;
                case StateMessage.EvictMember:
                {
                    DmTcpPacket packet = var as DmTcpPacket;
                    if (packet == null)
                    {
                        // An eviction without a packet is ignored. Any packet, whatever its
                        // contents, moves the client to Idle.
                        break;
                    }
                    Transition(StateID.Idle, StateTransitionCause.UserQuitGroup);
                }
                break;
            }
        }

        /// <summary>
        /// Each tick first counts a miss, then either quits or sends a heartbeat. With 10-second
        /// ticks and no host heartbeat, ticks 1 to 4 each send a client heartbeat. Tick 5, about 50
        /// seconds in, makes the count 5, which exceeds 4, so the client leaves the group.
        /// </summary>
        protected void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            missHeartBeatCount++;
            if (missHeartBeatCount > 4)
            {
                Logger.Instance.Debug("Host heart beat missed 4 times, needs to quit the group");
                Transition(StateID.Idle, StateTransitionCause.UserQuitGroup);
            }
            else
            {
                SendClientHeartBeatToHost(null);
            }
        }

        /// <summary>
        /// Builds a handshake packet whose JSON carries the local user under commandContent, plus
        /// isOnline=false and maxMissHeartBeat=4. The packet is addressed from the local user's IP
        /// to RemoteHost. Any exception, such as a missing host or an unparsable address, is only
        /// logged and that tick sends nothing.
        /// </summary>
        protected void SendClientHeartBeatToHost(object obj)
        {
            try
            {
                DmUserHandle local = DmUserHandleManager.Instance.GetLocalUserByRemote(DmUserHandleManager.Instance.RemoteHost.IpAddr);
                string userjson = local.ConvertToJsonString(true);
                var jsonObj = new JObject();
                jsonObj.Add("isOnline", false);
                jsonObj.Add("maxMissHeartBeat", 4);
                jsonObj.Add("command", "ClientHeartBeat");
                jsonObj.Add("commandContent", JObject.Parse(userjson));

                string jsonStr = jsonObj.ToString();
                byte[] jsonContent = Encoding.UTF8.GetBytes(jsonStr);

                DmPacketHeader header = new DmPacketHeader();
                header.CmdType = (byte)DmTcpCmdType.DM_CMD_HANDSHAKE;
                header.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
                // DataLen is the UTF-8 byte count of the JSON, not its character count. For
                // example, a two-character Chinese name adds 6 bytes but only 2 characters.
                header.DataLen = jsonContent.Length;
                header.IpAddr = Utilities.IPGen(IPAddress.Parse(DmUserHandleManager.Instance.RemoteHost.IpAddr));

                DmTcpPacket packet = new DmTcpPacket(
                    IPAddress.Parse(local.IpAddr),
                    IPAddress.Parse(DmUserHandleManager.Instance.RemoteHost.IpAddr),
                    header,
                    jsonStr);

                NetworkManager.Instance.DoSendCommandToHost(packet);
            }
            catch (Exception ee)
            {
                Logger.Instance.Debug("Exception caught, " + ee.Message);
            }
        }

        protected void ReceivedHostHeartBeat()
        {
            missHeartBeatCount = 0;
        }

        /// <summary>
        /// Returns true only when the metadata parses and its commandContent equals RemoteHost
        /// under DmUserHandle.Equals. Parse errors and a different user both give false.
        /// </summary>
        protected bool HandleHeartBeatFromHost(DmTcpPacket packet)
        {
            try
            {
                JObject json = JObject.Parse(packet.MetaData);
                DmUserHandle user = new DmUserHandle((JObject)json["commandContent"]);
                if (user != null && user.Equals(DmUserHandleManager.Instance.RemoteHost))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Debug("Exception caught, " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses the same host match as HandleHeartBeatFromHost and also logs the departing host's
        /// name and address.
        /// </summary>
        protected bool HasHostLoggedOut(DmTcpPacket packet)
        {
            try
            {
                JObject json = JObject.Parse(packet.MetaData);
                DmUserHandle user = new DmUserHandle((JObject)json["commandContent"]);
                if (user != null && user.Equals(DmUserHandleManager.Instance.RemoteHost))
                {
                    Logger.Instance.Debug("Host username: " + user.DecodedName + ", IP: " + user.IpAddr + " logged out, the group is dismissed!");
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Debug("Exception caught, " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Parses user-protocol metadata and drops each entry that equals the local user handle for
        /// that entry's address. It then applies the operation to the remaining users. An empty
        /// remainder or an operation other than add, remove or change leaves the list as it was. An
        /// exception stops the loop partway, so users already processed stay changed.
        /// </summary>
        protected void HandleUserProtocolMsg(DmTcpPacket packet)
        {
            Logger.Instance.Debug("Enter HandleUserProtocolMsg");
            try
            {
                DmUserMsg msg = new DmUserMsg(packet.MetaData);
                if (!msg.IsUserProtocol())
                {
                    Logger.Instance.Debug("Not an user protocol message");
                    return;
                }

                List<DmUserHandle> users = new List<DmUserHandle>();
                JArray userList = msg.GetContents();
                if (userList != null)
                {
                    foreach (JObject userJson in userList)
                    {
                        DmUserHandle user = new DmUserHandle(userJson);

                        // The local user is looked up by each entry's own IP. An entry is skipped
                        // only when it matches this machine's handle on that address, which keeps
                        // the client from listing itself as a member.
                        DmUserHandle localUser = DmUserHandleManager.Instance.GetLocalUserByRemote(user.IpAddr);
                        if(!user.Equals(localUser))
                        {
                            users.Add(user);
                        }

                    }
                }
                if (users.Count > 0)
                {
                    int op = msg.GetOper();
                    switch (op)
                    {
                        case (int)DmUserProtocolOperation.OP_ADD:
                            {
                                foreach (DmUserHandle user in users)
                                {
                                    Logger.Instance.Debug("OP_ADD received, username: " + user.DecodedName + ", IP: " + user.IpAddr);
                                    user.Type = DmUserHandle.MEMBER_TYPE.NORMAL_HOTSPOT_MEMBER;
                                    DmUserHandleManager.Instance.AddUser(user);
                                }
                            }
                            break;
                        case (int)DmUserProtocolOperation.OP_REMOVE:
                            {
                                foreach (DmUserHandle user in users)
                                {
                                    Logger.Instance.Debug("OP_REMOVE received, username: " + user.DecodedName + ", IP: " + user.IpAddr);
                                    DmUserHandleManager.Instance.RemoveUser(user);
                                }
                            }
                            break;
                        case (int)DmUserProtocolOperation.OP_CHANGE:
                            {
                                foreach (DmUserHandle user in users)
                                {
                                    Logger.Instance.Debug("OP_CHANGE received, username: " + user.DecodedName + ", IP: " + user.IpAddr);
                                    user.Type = DmUserHandle.MEMBER_TYPE.NORMAL_HOTSPOT_MEMBER;
                                    // A change is applied as remove then add, so the stored handle
                                    // is replaced by the received one, typed as a normal hotspot
                                    // member.
                                    DmUserHandleManager.Instance.RemoveUser(user);
                                    DmUserHandleManager.Instance.AddUser(user);
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Debug("Exception caught, " + e.Message);
            }
        }

        /// <summary>
        /// Sends a Logout handshake to toUser, with the local user's JSON as commandContent. Unlike
        /// the heartbeat, the source address is chosen by LocalIpManager from the target's address
        /// rather than taken from the local user record. Failures are only logged, so Exit
        /// continues either way.
        /// </summary>
        protected void SendLogoutMsgToHost(DmUserHandle toUser)
        {
            try
            {
                DmUserHandle local = DmUserHandleManager.Instance.GetLocalUserByRemote(toUser.IpAddr);
                string userjson = local.ConvertToJsonString(true);
                var jsonObj = new JObject();
                jsonObj.Add("command", "Logout");
                jsonObj.Add("userMessage", "I want to quit");
                jsonObj.Add("commandContent", JObject.Parse(userjson));

                string jsonStr = jsonObj.ToString();
                byte[] jsonContent = Encoding.UTF8.GetBytes(jsonStr);

                DmPacketHeader header = new DmPacketHeader();
                header.CmdType = (byte)DmTcpCmdType.DM_CMD_HANDSHAKE;
                header.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
                header.DataLen = jsonContent.Length;
                header.IpAddr = Utilities.IPGen(IPAddress.Parse(toUser.IpAddr));
                string localip = LocalIpManager.Instance.ChooseLocalIpByRemote(toUser.IpAddr);

                IPAddress localIpAdress = IPAddress.Parse(localip);
                DmTcpPacket packet = new DmTcpPacket(
                    localIpAdress,
                    IPAddress.Parse(toUser.IpAddr),
                    header,
                    jsonStr);
                Logger.Instance.Debug(string.Format("send logout pkt. {0}->{1}",
                    packet.SenderIp, packet.TargetIp));
                NetworkManager.Instance.DoSendCommandToHost(packet);
            }
            catch (Exception e)
            {
                Logger.Instance.Debug("Exception caught, " + e.Message);
            }
        }
    }
}
