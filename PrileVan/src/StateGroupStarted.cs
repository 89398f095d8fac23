/*
 * Shared base for engine states in which this host runs a group. It admits clients through a login
 * request, grant and confirmation handshake, tracks them in DmUserHandleManager, answers their
 * heart beats, handles logouts and evictions, and passes FSP and chat packets to their handlers. A
 * 10-second timer raises ClientDisconnected for each client past its heart-beat miss limit, and
 * HandleMessage then announces the logout and removes the user. Granted login packets wait in
 * incomingRequests until a confirmation from the same sender IP arrives. Entry clears that list
 * and starts the timer; Exit stops the timer, sends a logout to all remaining clients and clears
 * the user manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using System.Timers;
using FenbeRia;
using System.Diagnostics;
using System.Net;

namespace PrileVan
{
    /* this state group includes "started" type engine states and "connected" type sub states
    */
    public abstract class StateGroupStarted : StateGroupConnected
    {
        /// <summary>
        /// Elapsed is raised on a thread-pool thread because no SynchronizingObject is set.
        /// </summary>
        protected Timer timer;
        /// <summary>
        /// Login packets that were granted but not yet confirmed; entries are matched and removed
        /// by sender IP in HandleClientLoginConfirmation, and on denial in
        /// SendLoginResponseToClient.
        /// </summary>
        protected List<DmTcpPacket> incomingRequests;



        public StateGroupStarted(StateID id, IStateContext stateContext):base(id, stateContext)
        {
            timer = new Timer();
            // The interval is in milliseconds, so 10000 gives one heart-beat check every 10
            // seconds; with the default AutoReset the timer repeats until disabled.
            timer.Interval = 10000;
            timer.Elapsed += new ElapsedEventHandler(TimerElapsed);
            incomingRequests = new List<DmTcpPacket>();
        }

        public override void Entry(StateTransitionCause cause, object var)
        {
            base.Entry(cause, var);
            // Clearing the list on every entry drops unconfirmed grants left from an earlier
            // activation of the state.
            timer.Enabled = true;
            incomingRequests.Clear();
        }

        public override void Exit(StateTransitionCause cause, object var = null)
        {
            base.Exit(cause, var);
            // Disabling stops further heart-beat ticks. BroadcastLogout reads RemoteUserList, so
            // it has to run before Clear empties the manager.
            timer.Enabled = false;            
            BroadcastLogout();
            DmUserHandleManager.Instance.Clear();            
        }

        /// <summary>
        /// Marks outgoing send-file and message commands as sent by the host by setting a flag in
        /// their parameter dictionary. Parameters must be a Dictionary&lt;string, object&gt; or the
        /// cast throws; commands without parameters are left as they are.
        /// </summary>
        public override void PreExecute(UICmd cmd)
        {
            switch (cmd.Type)
            {
                case UICmdType.SendFile:
                    if (cmd.Parameters != null)
                    {
                        var parm = (Dictionary<string, object>)(cmd.Parameters);
                        parm[UICmdParametersKey.SendFileAsHost] = true;
                        cmd.Parameters = parm;
                    }
                    break;

                case UICmdType.TransferMessage:
                    if (cmd.Parameters != null)
                    {
                        var parm = (Dictionary<string, object>)(cmd.Parameters);
                        parm[UICmdParametersKey.TransferMessageAsHost] = true;
                        cmd.Parameters = parm;
                    }
                    break;

                default:                    
                    break;
            }
        }


        public override void HandleMessage(StateMessage message, object var)
        {
            
            switch (message)
            {
                // The user quitting ends the group and returns the engine to Idle, which runs Exit
                // and so logs out every client.
                case StateMessage.UserQuit:
                    Transition(StateID.Idle, StateTransitionCause.UserQuitGroup);
                    break;

                case StateMessage.LoginReqReceived:
                    {
                        // A missing or wrongly typed login packet is treated as a failed join and
                        // moves the engine to Failed.
                        DmTcpPacket pkt = var as DmTcpPacket;
                        if (pkt == null)
                        {
                            Logger.Instance.Info("login request is null");
                            Transition(StateID.Failed, StateTransitionCause.JoinGroupAckError);
                            break;
                        }
                        // In asymmetric mode the request is granted at once through a login
                        // response command. Otherwise the UI delegate decides, and with no
                        // delegate registered the request gets no answer.
                        if (IniFile.Instance.IsAsymmetricMode())
                        {
                            // autoLogin without UI interaction
                            Engine.Instance.Execute(new UICmdLoginResponse(pkt, true));
                        }
                        else if (Engine.Instance.OnInteractDelegate != null)
                        {
                            Engine.Instance.OnInteractDelegate(StateMessage.LoginReqReceived, pkt);
                        }
                    }
                    break;

                case StateMessage.LoginReqGranted:
                    {
                        // The sender must put both the login packet and the grant flag in the
                        // dictionary; a missing key throws. A null packet is ignored.
                        var parm = var as Dictionary<string, object>;
                        var loginPkt = (DmTcpPacket)parm[UICmdParametersKey.LoginPkt];
                        if (loginPkt == null) break;
                        bool granted = (bool)parm[UICmdParametersKey.LoginGranted];
                        HandleLoginReqGranted(loginPkt, granted);
                    }
                    break;

                case StateMessage.LoginConfirmationReceived:
                    {
                        Logger.Instance.Debug("recieve LoginConfirmationReceived msg");
                        DmTcpPacket pkt = var as DmTcpPacket;
                        if (pkt == null)
                        {
                            Logger.Instance.Info("login confirmation is null");
                            Transition(StateID.Failed, StateTransitionCause.JoinGroupAckError);
                            break;
                        }
                        Engine.Instance.DoBringWindowToTop();
                        HandleClientLoginConfirmation(pkt);
                    }
                    break;

                case StateMessage.ClientHeartBeatReceived:
                    {
                        // A null heart-beat payload moves the engine to Idle, whereas a null login
                        // packet moves it to Failed.
                        DmTcpPacket pkt = var as DmTcpPacket;
                        if (pkt == null)
                        {
                            Logger.Instance.Info("client heart beat is null");
                            Transition(StateID.Idle, StateTransitionCause.CommonError);
                            break;
                        }
                        HandleHeartBeatFromClient(pkt);
                       
                    }
                    break;

                case StateMessage.LogoutReceived:
                    {
                        DmTcpPacket pkt = var as DmTcpPacket;
                        if (pkt == null)
                        {
                            Logger.Instance.Info("Error occurs while handling logout message");
                            Transition(StateID.Idle, StateTransitionCause.CommonError);
                            break;
                        }
                        Engine.Instance.DoBringWindowToTop();
                        HandleClientLogoutMsg(pkt);
                    }
                    break;

                case StateMessage.FspMsgReceived:
                    {

                        DmTcpPacket pkt = var as DmTcpPacket;
                        if (pkt == null)
                        {
                            Logger.Instance.Info("Error occurs while handling FSP message");
                            Transition(StateID.Idle, StateTransitionCause.CommonError);
                            break;
                        }
                        HandleFspMsg(pkt);

                    }
                    break;

                case StateMessage.FwdMsgReceived:
                    {
                        DmTcpPacket pkt = var as DmTcpPacket;
                        if (pkt == null)
                        {
                            Logger.Instance.Info("Error occurs while handling FWD message");
                            Transition(StateID.Idle, StateTransitionCause.CommonError);
                            break;
                        }
                        HandleFwdMsg(pkt);
                    }
                    break;

                case StateMessage.ChatMsgReceived:
                    {
                        DmTcpPacket pkt = var as DmTcpPacket;
                        if (pkt == null)
                        {
                            Logger.Instance.Info("Error occurs while handling Chat message");
                            Transition(StateID.Idle, StateTransitionCause.CommonError);
                            break;
                        }
                        HandleChatMsg(pkt);
                    }
                    break;

                case StateMessage.ClientDisconnected:
                    {
                        // The logout notice is built from the departing user's own data. It is
                        // broadcast before RemoveUserFromGroup, so it reaches every user still
                        // listed, including the one leaving; in asymmetric mode it is not sent.
                        DmUserHandle user = var as DmUserHandle;
                        var forwardMsg = LogoutMessageForRemoveUser(user);
                        if (!IniFile.Instance.IsAsymmetricMode())
                        {
                            BroadcastLogout(forwardMsg);
                        }
                        RemoveUserFromGroup(user);
                    }
                    break;

                case StateMessage.EvictUser:
                    {
                        // The evict message goes out first. Removal then notifies the remaining
                        // users and disconnects the evicted user's IP.
                        DmUserHandle user = var as DmUserHandle;
                        NetworkManager.Instance.SendEvictMessage(user);
                        RemoveUserFromGroup(user);
                    }
                    break;
            }

        }

        /// <summary>
        /// Runs on each timer tick after MarkClientHeartBeatCount. A user is removed once
        /// ConnInactiveCount is strictly greater than MaxConnInactiveCount; for example, with a
        /// limit of 4 a count of 4 is kept and a count of 5 is removed. HandleHeartBeatFromClient
        /// resets the count.
        /// </summary>
        protected virtual void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Removals are collected first and raised after the loop, because handling
            // ClientDisconnected removes users from RemoteUserList, which must not change while it
            // is being enumerated.
            List<DmUserHandle> removalList = new List<DmUserHandle>();
            DmUserHandleManager.Instance.MarkClientHeartBeatCount();
            string misHb;
            foreach (DmUserHandle user in DmUserHandleManager.Instance.RemoteUserList)
            {
                if (user.ConnInactiveCount > user.MaxConnInactiveCount)
                {
                    misHb = string.Format(" missed {0} times ", user.MaxConnInactiveCount);
                    Logger.Instance.Debug("Heart beat of user " + user.DecodedName + misHb);
                    removalList.Add(user);
                }
            }

            foreach (DmUserHandle user in removalList)
            {
                Engine.Instance.HandleMessage(StateMessage.ClientDisconnected, user);
            }
        }

        /// <summary>
        /// Builds a Logout message on behalf of a departing user with the same command, userMessage
        /// and commandContent fields that HandleClientLogoutMsg reads from a client's own logout.
        /// </summary>
        protected string LogoutMessageForRemoveUser(DmUserHandle user)
        {
            string content = user.ConvertToJsonString(true);
            JObject json = new JObject();
            json.Add("command", "Logout");
            json.Add("userMessage", "Client leaving");
            // embed original string into json object directly instead of converting
            json.Add("commandContent", JObject.Parse(content));
            return json.ToString();
        }

        /// <summary>
        /// Sends an add or remove notice about opUser to every listed remote user; nothing is sent
        /// in asymmetric mode.
        /// </summary>
        protected void BroadcastGroupNotif(DmUserHandle opUser, int opCode)
        {
            if (IniFile.Instance.IsAsymmetricMode())
                return;

            DmUserHandle toUser;
            for (int i = 0; i < DmUserHandleManager.Instance.RemoteUserList.Count; i++)
            {
                toUser = DmUserHandleManager.Instance.RemoteUserList[i];
                SendGroupNotifToClient(opUser, opCode, toUser);
            }
        }

        /// <summary>
        /// With a null forwardMsg each client gets a new logout built from the local host's own
        /// handle; otherwise the given JSON text is sent unchanged to all.
        /// </summary>
        protected void BroadcastLogout(string forwardMsg = null)
        {
            DmUserHandle toUser;
            for (int i = 0; i < DmUserHandleManager.Instance.RemoteUserList.Count; i++)
            {
                toUser = DmUserHandleManager.Instance.RemoteUserList[i];
                SendLogoutMsgToClient(toUser, forwardMsg);
            }
        }

        /// <summary>
        /// The user is removed from the manager first so the OP_REMOVE notice goes only to the
        /// users left, and then the connection to that IP is closed. IpAddr must parse as an IP
        /// address or Parse throws.
        /// </summary>
        protected void RemoveUserFromGroup(DmUserHandle userToRemove)
        {
            Logger.Instance.Info("Remove user from group, username: " + userToRemove.DecodedName + ", IP: " + userToRemove.IpAddr);
            DmUserHandleManager.Instance.RemoveUser(userToRemove);
            BroadcastGroupNotif(userToRemove, (int)DmUserProtocolOperation.OP_REMOVE);
            NetworkManager.Instance.DisconnectSpecificClient(IPAddress.Parse(userToRemove.IpAddr));
        }

        /// <summary>
        /// Accepts a heart beat only if a listed user exists at the packet's sender IP and the IP
        /// in the payload matches it. The miss counter is then reset and the host answers with its
        /// own heart beat. Parse or cast errors are logged and the beat is ignored.
        /// </summary>
        protected void HandleHeartBeatFromClient(DmTcpPacket packet)
        {
            try
            {
                JObject jsonobj = JObject.Parse(packet.MetaData);
                int maxMissHeartBeat = (int)jsonobj["maxMissHeartBeat"];
                DmUserHandle senderUser = new DmUserHandle((JObject)jsonobj["commandContent"]);
                DmUserHandle userInfo = DmUserHandleManager.Instance.FindUserByIpAddress(packet.SenderIp.ToString());
                if (userInfo != null && userInfo.IpAddr == senderUser.IpAddr)
                {
                    userInfo.ResetConnInactiveCount();

                    if (maxMissHeartBeat != userInfo.MaxConnInactiveCount)
                    {
                        // The client's requested miss limit is adopted only when it is 8 or 4; a
                        // request of 6, for example, keeps the current limit.
                        if (maxMissHeartBeat == 8 ||
                            maxMissHeartBeat == 4)
                        {
                            userInfo.MaxConnInactiveCount = maxMissHeartBeat;
                        }
                    }

                    SendHeartBeatToClient(userInfo);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug("Exception caught, " + ex.Message);
            }
        }

        /// <summary>
        /// The request JSON is parsed before replying, so malformed metadata throws here, is
        /// logged, and gets no response.
        /// </summary>
        protected void HandleLoginReqGranted(DmTcpPacket packet, bool granted)
        {
            try
            {
                JObject jsonobj = JObject.Parse(packet.MetaData);
                DmUserHandle senderUser = new DmUserHandle(jsonobj);
                senderUser.Type = DmUserHandle.MEMBER_TYPE.CONNECTED;
                Logger.Instance.Info("Login granted. username: " + senderUser.DecodedName + ", " + granted);
                SendLoginResponseToClient(packet, granted);
                // Only granted packets are queued, after the response has gone out, to wait for
                // the client's confirmation.
                if (granted)
                    incomingRequests.Add(packet);
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug("Exception caught, " + ex.Message);
            }
        }

        /// <summary>
        /// Finds the first queued grant whose sender IP equals the confirmation's sender, builds
        /// the user from that original request, and removes it from the queue. A confirmation with
        /// no queued grant is ignored.
        /// </summary>
        protected void HandleClientLoginConfirmation(DmTcpPacket packet)
        {
            try
            {
                DmUserHandle user = null;
                for (int i = 0; i < incomingRequests.Count; i++)
                {
                    if (incomingRequests[i].SenderIp.Equals(packet.SenderIp))
                    {
                        user = new DmUserHandle(JObject.Parse(incomingRequests[i].MetaData));
                        user.Type = DmUserHandle.MEMBER_TYPE.CONNECTED;
                        incomingRequests.RemoveAt(i);
                        break;
                    }
                }
                if (user != null)
                {
                    Logger.Instance.Info(String.Format("Login Confirm: {0}/{1}/{2}", user.DecodedName, user.IpAddr, user.UserProfile.Imei));
                    // Other clients are notified before the new user is added, so the new user
                    // does not receive the OP_ADD notice about itself.
                    BroadcastGroupNotif(user, (int)DmUserProtocolOperation.OP_ADD);
                    DmUserHandleManager.Instance.AddUser(user);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception when login confirm, " + ex.Message);
                Logger.Instance.Error(ex.StackTrace);
            }
        }

        /// <summary>
        /// Accepts a logout only when a listed user sits at the sender IP and the IP in the payload
        /// matches. Parse errors and non-matching senders are only logged or ignored.
        /// </summary>
        protected void HandleClientLogoutMsg(DmTcpPacket packet)
        {
            try
            {
                JObject jsonobj = JObject.Parse(packet.MetaData);
                string logoutMessage = (string)jsonobj["userMessage"];
                DmUserHandle userInfo = new DmUserHandle((JObject)jsonobj["commandContent"]);
                DmUserHandle user = DmUserHandleManager.Instance.FindUserByIpAddress(packet.SenderIp.ToString());
                if (user != null && user.IpAddr == userInfo.IpAddr)
                {
                    Logger.Instance.Info(user.DecodedName + " logged out, IP: " + user.IpAddr);
                    // Removal happens before the relay, so the leaving client is no longer in
                    // RemoteUserList and is not sent its own logout back; the relay resends the
                    // client's original JSON.
                    RemoveUserFromGroup(userInfo);
                    if (!IniFile.Instance.IsAsymmetricMode())
                    {
                        BroadcastLogout(packet.MetaData);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug("Exception caught, " + ex.Message);
            }
        }

        /// <summary>
        /// Wraps a user notification carrying opUser's JSON in a header addressed to toUser and
        /// sends it from the local IP chosen for that remote. A null opUser sends nothing, and any
        /// failure is only logged.
        /// </summary>
        protected void SendGroupNotifToClient(DmUserHandle opUser, int opCode, DmUserHandle toUser)
        {
            try
            {
                if (opUser != null)
                {
                    DmNotificationMessage notif = new DmUserMsg(opCode);
                    notif.AppendBody(JObject.Parse(opUser.ConvertToJsonString(false)));
                    string msg = notif.Packetize();

                    byte[] data = Encoding.UTF8.GetBytes(msg);
                    DmPacketHeader defHdr = new DmPacketHeader();
                    defHdr.CmdType = 4;
                    defHdr.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
                    // DataLen is the UTF-8 byte count, not the string length; for example, nine
                    // ASCII characters plus one two-byte character give 10 chars but DataLen 11.
                    defHdr.DataLen = data.Length;
                    defHdr.IpAddr = Utilities.IPGen(IPAddress.Parse(toUser.IpAddr));

                    // The source address is chosen per remote IP rather than fixed, and it must
                    // parse as an IP address.
                    string localIp = LocalIpManager.Instance.ChooseLocalIpByRemote(toUser.IpAddr);
                    IPAddress myIp = IPAddress.Parse(localIp);
                    DmTcpPacket pkt = new DmTcpPacket(myIp, IPAddress.Parse(toUser.IpAddr), defHdr, msg);
                    NetworkManager.Instance.DoSendCommandToClient(pkt);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug("Exception caught, " + ex.Message);
            }
        }

        protected void SendLogoutMsgToClient(DmUserHandle toUser, string forwardMsg = null)
        {
            try
            {
                string packet;
                if (forwardMsg == null)
                {
                    DmUserHandle myUserHandle = DmUserHandleManager.Instance.GetLocalUserByRemote(toUser.IpAddr);
                    string content = myUserHandle.ConvertToJsonString(true);
                    JObject json = new JObject();
                    json.Add("command", "Logout");
                    json.Add("userMessage", "I want to quit");
                    json.Add("commandContent", JObject.Parse(content));
                    packet = json.ToString();
                }
                else
                {
                    packet = forwardMsg;
                }

                byte[] data = Encoding.UTF8.GetBytes(packet);
                DmPacketHeader defHdr = new DmPacketHeader();
                defHdr.CmdType = (byte)DmTcpCmdType.DM_CMD_HANDSHAKE;
                defHdr.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
                defHdr.DataLen = data.Length;
                defHdr.IpAddr = Utilities.IPGen(IPAddress.Parse(toUser.IpAddr));

                string localIp = LocalIpManager.Instance.ChooseLocalIpByRemote(toUser.IpAddr);
                IPAddress myIp = IPAddress.Parse(localIp);
                DmTcpPacket pkt = new DmTcpPacket(myIp, IPAddress.Parse(toUser.IpAddr), defHdr, packet);
                Logger.Instance.Debug("1.sendLogoutMsgtoClient");
                NetworkManager.Instance.DoSendCommandToClient(pkt);
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug("Exception caught, " + ex.Message);
            }
        }

        /// <summary>
        /// Answers a client's heart beat with a HostHeartBeat that carries the local handle and a
        /// fixed miss limit of 4, sent as a handshake command with a new transaction id.
        /// </summary>
        protected void SendHeartBeatToClient(DmUserHandle toUser)
        {
            try
            {
                DmUserHandle myUserHandle = DmUserHandleManager.Instance.GetLocalUserByRemote(toUser.IpAddr);
                string content = myUserHandle.ConvertToJsonString(true);
                JObject json = new JObject();
                json.Add("isOnline", false);
                json.Add("maxMissHeartBeat", 4);
                json.Add("command", "HostHeartBeat");
                json.Add("commandContent", JObject.Parse(content));
                string packet = json.ToString();

                byte[] data = Encoding.UTF8.GetBytes(packet);
                DmPacketHeader defHdr = new DmPacketHeader();
                defHdr.CmdType = (byte)DmTcpCmdType.DM_CMD_HANDSHAKE;
                defHdr.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
                defHdr.DataLen = data.Length;
                defHdr.IpAddr = Utilities.IPGen(IPAddress.Parse(toUser.IpAddr));

                string localIp = LocalIpManager.Instance.ChooseLocalIpByRemote(toUser.IpAddr);
                IPAddress myIp = IPAddress.Parse(localIp);
                DmTcpPacket pkt = new DmTcpPacket(myIp, IPAddress.Parse(toUser.IpAddr), defHdr, packet);
                NetworkManager.Instance.DoSendCommandToClient(pkt);
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug("Exception caught, " + ex.Message);
            }
        }

        /// <summary>
        /// Replies to a login request; any failure is logged as an error and no reply is sent.
        /// </summary>
        protected void SendLoginResponseToClient(DmTcpPacket incomingReq, bool granted)
        {
            try
            {
                JObject json = new JObject();
                if (granted)
                {
                    // On a grant the user list starts with the host's own handle and, unless in
                    // asymmetric mode, adds every current remote user; entries are added as JSON
                    // strings, not nested objects.
                    DmUserHandle myUserHandle = DmUserHandleManager.Instance.GetLocalUserByRemote(incomingReq.SenderIp.ToString());

                    json.Add("isOnline", false);
                    json.Add("reason", 2);
                    json.Add("isGranted", true);

                    JArray userList = new JArray();
                    userList.Add(myUserHandle.ConvertToJsonString(false));
                    if (!IniFile.Instance.IsAsymmetricMode())
                    {
                        foreach (DmUserHandle user in DmUserHandleManager.Instance.RemoteUserList)
                        {
                            userList.Add(user.ConvertToJsonString(false));
                        }
                    }

                    json.Add("userList", userList);
                }
                else
                {
                    json.Add("isOnline", false);
                    json.Add("reason", 5);
                    json.Add("isGranted", false);
                    // On denial the first queued grant from the same sender, if any, is removed so
                    // a later confirmation from that IP is not accepted.
                    for (int i = 0; i < incomingRequests.Count; i++)
                    {
                        if (incomingRequests[i].SenderIp.Equals(incomingReq.SenderIp))
                        {
                            incomingRequests.RemoveAt(i);
                            break;
                        }
                    }
                }

                string packet = json.ToString();

                byte[] data = Encoding.UTF8.GetBytes(packet);
                DmPacketHeader defHdr = new DmPacketHeader();
                defHdr.CmdType = granted ? (byte)2 : (byte)1;
                // The reply reuses the request's transaction id and sets LastCmd to the
                // login-request command type.
                defHdr.TransactionId = incomingReq.CommandHeader.TransactionId;
                defHdr.LastCmd = (byte)DmTcpCmdType.TCP_CMD_LOGIN_REQUEST;
                defHdr.DataLen = data.Length;
                defHdr.IpAddr = Utilities.IPGen(incomingReq.SenderIp);
                string localIp = LocalIpManager.Instance.ChooseLocalIpByRemote(incomingReq.SenderIp.ToString());
                IPAddress myIp = IPAddress.Parse(localIp);
                // The reply is sent from incomingReq.TargetIp, the address the request arrived on.
                DmTcpPacket pkt = new DmTcpPacket(incomingReq.TargetIp, incomingReq.SenderIp, defHdr, packet);
                NetworkManager.Instance.DoSendCommandToClient(pkt);
                Logger.Instance.Debug("Send login response to client end");
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception caught, " + ex.Message);
            }
        }


        /// <summary>
        /// Handles a forwarded packet by the IP in its header. When that IP is not the local
        /// address chosen for it and a listed user has that IP, the payload is resent unchanged to
        /// that user, with the header IP set to the packet's actual sender and a new transaction
        /// id. Otherwise nothing is sent.
        /// </summary>
        protected void HandleFwdMsg(DmTcpPacket packet)
        {
            try
            {
                string senderIp = Utilities.IpDisGen(packet.CommandHeader.IpAddr);
                string localIp = LocalIpManager.Instance.ChooseLocalIpByRemote(senderIp);
                if (localIp != senderIp)
                {
                    Logger.Instance.Debug(String.Format("My ip: {0} doesn't match to ip: {1}", localIp, senderIp));
                    DmUserHandle senderUser = DmUserHandleManager.Instance.FindUserByIpAddress(senderIp);
                    if (senderUser != null)
                    {
                        byte[] data = Encoding.UTF8.GetBytes(packet.MetaData);
                        DmPacketHeader defHdr = new DmPacketHeader();
                        defHdr.CmdType = 11;
                        defHdr.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
                        defHdr.DataLen = data.Length;
                        defHdr.IpAddr = Utilities.IPGen(packet.SenderIp);
                        IPAddress myIp = IPAddress.Parse(localIp);
                        DmTcpPacket pkt = new DmTcpPacket(myIp, IPAddress.Parse(senderUser.IpAddr), defHdr, packet.MetaData);
                        NetworkManager.Instance.DoSendCommandToClient(pkt);
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Exception caught, " + ex.Message);
            }
        }

    }
}
