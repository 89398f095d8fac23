/*
 * Handles network messages while the group connection is active. HandleFspMsg parses an FSP
 * message and forwards it to the addressed user when the local address doesn't match the To
 * header. Otherwise it dispatches on the Method header: INVITE adds receive tasks for the offered
 * files, and MESSAGE either routes a numeric function code to leaving the group, PC control or
 * backup handlers, or stops or deletes a running transfer. HandleChatMsg stores incoming text and
 * image chat items. Entry and Exit add the start and end of a transfer log and chat-history
 * clearing to the base queueing and cancel logic.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading;
using FenbeRia;
using CamelLib = FenbeRia.CamelLib;
using ApiClient = FenbeRia.ApiClient;

namespace PrileVan
{
    public class StateGroupConnected : State
    {

        public StateGroupConnected(StateID id, IStateContext stateContext) : base(id, stateContext) {
            
        }

        /// <summary>
        /// Every step runs inside one try block, so a malformed header or a failed cast is logged
        /// and the rest of the message is dropped.
        /// </summary>
        protected void HandleFspMsg(DmTcpPacket packet) {
            try {
                DmFspMsg fspMsg = new DmFspMsg(packet.MetaData);
                if (fspMsg.IsFsp()) {
                    string toIp = (string)fspMsg.MsgHdr["To"];

                    // 校驗 ip 地址
                    string currIp = LocalIpManager.Instance.ChooseLocalIpByRemote(toIp);

                    // A mismatch means the local interface picked for the To address is not that
                    // address itself. The message is then relayed unchanged, with a new header and
                    // transaction id, to the known user holding that address, and is never handled
                    // locally.
                    if (currIp != toIp) {
                        Logger.Instance.Info(string.Format("My ip: {0} doesn't match to ip: {1}", currIp, toIp));

                        DmUserHandle userHandle = DmUserHandleManager.Instance.FindUserByIpAddress(toIp);

                        if (userHandle != null) {
                            byte[] buffer = System.Text.UTF8Encoding.UTF8.GetBytes(packet.MetaData);

                            DmPacketHeader dmPacketHeader = new DmPacketHeader();
                            dmPacketHeader.CmdType = 7;
                            dmPacketHeader.TransactionId = DmTransctionIdManager.Instance.GetNextTransactionId();
                            // DataLen is the UTF-8 byte count of the metadata, not its character
                            // count, so it stays correct for non-ASCII text.
                            dmPacketHeader.DataLen = buffer.Length;
                            dmPacketHeader.IpAddr = Utilities.IPGen(System.Net.IPAddress.Parse(userHandle.IpAddr));

                            DmTcpPacket newPacket = new DmTcpPacket(LocalIpManager.Instance.ChooseLocalIpByRemote(System.Net.IPAddress.Parse(userHandle.IpAddr)),
                                System.Net.IPAddress.Parse(userHandle.IpAddr), dmPacketHeader, packet.MetaData);

                            NetworkManager.Instance.DoSendCommandToClient(newPacket);
                        }

                        return;
                    }



                    string method = (string)fspMsg.MsgHdr["Method"];
                    if ("INVITE".Equals(method)) {
                        JArray contents = (JArray)fspMsg.MsgHdr["Contents"];
                        string fromIp = (string)fspMsg.MsgHdr["From"];
                        DmUserHandle user = DmUserHandleManager.Instance.FindUserByIpAddress(fromIp);
                        if (user != null) {
                            // One item, or none, is handled inline and also gets a file type and
                            // platform. Larger lists move to the thread pool so the caller isn't
                            // blocked.
                            if(contents.Count < 2) { 
                                for (int i = 0; i < contents.Count; i++) {
                                    var content = (JObject)contents[i];
                                    DmTransferHistory history = DmTransferHistory.FromReceivedMsg(content);
                                    history.TransType = TransferType.ReceiveFile;
                                    history.RemoteDeviceId = history.OwnerDeviceId;
                                    history.RemoteNick = user.DecodedName;
                                    history.TransFileType = 0;
                                    try {
                                        // The type is assigned before the platform, so if this
                                        // cast throws, the type falls back to 0 and RemotePlatform
                                        // is left unset.
                                        history.TransFileType = (int)content["raltero_ext_type"];
                                        history.RemotePlatform = user.UserProfile.RalteroPlatform;
                                    } catch (Exception e) {
                                        string msg = e.Message;
                                        history.TransFileType = 0;
                                    }
                                    DmTransferManager.Instance.AddDownloadTask(history, true);
                                    // If the destination disk check fails, the task just added is
                                    // undone: the global count is decremented, a Delete command
                                    // runs through the engine, and the UI is told.
                                    if (!RalteroFolderManager.CheckDestDisk(history)) {
                                        DmTransferManager.TotalTransferNum--;
                                        UICmdTransfer cmd = new UICmdTransfer(history, TransferCmdType.Delete);
                                        Engine.Instance.Execute(cmd);
                                        BackupNotifyToUI.Instance.OnDeleteCmdExcute.Invoke();
                                    }
                                }
                            } else {
                                // The callbacks after this block run at once, before the
                                // background loop has finished adding tasks.
                                ThreadPool.QueueUserWorkItem((object obj) => {
                                    int interval = 10;
                                    for (int i = 0; i < contents.Count; i++) {
                                        try {
                                            var content = (JObject)contents[i];
                                            Logger.Instance.Info(content.ToString());
                                            DmTransferHistory history = DmTransferHistory.FromReceivedMsg(content);
                                            history.TransType = TransferType.ReceiveFile;
                                            history.RemoteDeviceId = history.OwnerDeviceId;
                                            history.RemoteNick = user.DecodedName;
                                            DmTransferManager.Instance.AddDownloadTask(history, false);
                                        } catch (Exception e) {
                                            Logger.Instance.Error(e.Message);
                                        }
                                        // Passing false defers list refreshes, so the list is
                                        // refreshed at indexes 0, 10, 20 and so on. For 25 items
                                        // that gives 0, 10 and 20, and the final check sees
                                        // (25-1)%10 = 4 and refreshes once more. For 21 items the
                                        // last index is 20, which already refreshed, so there is
                                        // no extra call.
                                        if (i % interval == 0) {
                                            DmTransferManager.Instance.NotifyDataSetChanged();
                                        }
                                    }
                                    if ((contents.Count - 1) % interval != 0) {
                                        DmTransferManager.Instance.NotifyDataSetChanged();
                                    }
                                });
                            }
                            Engine.Instance.DoBringWindowToTop();
                            Engine.Instance.InvokeFileRecvCallback();
                        } else {
                            Logger.Instance.Error("from user not exist");
                        }
                    } else if ("MESSAGE".Equals(method)) {
                        // Only the first entry of Contents is read.
                        JObject content = (JObject)fspMsg.MsgHdr["Contents"][0];
                        String fromIp = (String)fspMsg.MsgHdr["From"];
                        if (content == null) {
                            Logger.Instance.Error("DmFspMsg's content is null");
                            return;
                        }
                        JToken function = null;
                        // A message with a function field is a numeric command; one without it is
                        // parsed as a transfer control message below.
                        if (content.TryGetValue("function", out function)) {
                            Logger.Instance.Info(content.ToString());
                            var msg_fun = (int)function;
                            if (msg_fun == 1002) {
                                // This changes the state through the context; it does not exit
                                // directly.
                                Transition(StateID.Idle, StateTransitionCause.UserQuitGroup);
                            } else if (msg_fun == 13001) {
                                PcControl.HandleControlCmd(content);
                            } else if (msg_fun == 13002) {
                                CamelLib.BackupManager.Instance.HandleXAuthMsg(fromIp, content);
                            } else if (msg_fun == 13003) {
                                var dmuser = DmUserHandleManager.Instance.FindUserByIpAddress(fromIp);
                                try {
                                    string platformStr = (string)content["platform"];
                                    // Removes every space, backslash and forward slash, so " Win
                                    // 10/x " becomes "Win10x", which is usable as a folder-name
                                    // part. If the field is missing, the catch stores an empty
                                    // string.
                                    string newPlatformStr = platformStr.Trim(' ').Replace(" ", "").Replace("\\", "").Replace("/", "");
                                    dmuser.UserProfile.RalteroPlatform = newPlatformStr;
                                }
                                catch (Exception ex) {
                                    string s = ex.Message;
                                    dmuser.UserProfile.RalteroPlatform = "";
                                }
                                // The folder rename and the backup handler run off this thread, in
                                // that order, so the backup handler sees the renamed folder.
                                ThreadPool.QueueUserWorkItem((object obj) => {
                                    try {
                                        string backupFolder = RalteroFolderManager.SubFolder["Backup"];
                                        // Both names end in the first four characters of the IMEI.
                                        // With a backup folder "D:\Backup\", nick "Nick", IMEI
                                        // "1234..." and platform "Win10x", the folder
                                        // "D:\Backup\Nick_1234" is moved to
                                        // "D:\Backup\Win10x_1234".
                                        string remote_nick = dmuser.DecodedName + "_" + dmuser.UserProfile.Imei.Substring(0, 4);
                                        string remote_platform = dmuser.UserProfile.RalteroPlatform + "_" + dmuser.UserProfile.Imei.Substring(0, 4);
                                        string oldFolder = backupFolder.TrimEnd('\\') + "\\" + remote_nick.TrimStart('\\').TrimEnd('\\');
                                        string newFolder = backupFolder.TrimEnd('\\') + "\\" + remote_platform.TrimStart('\\').TrimEnd('\\');
                                        if (System.IO.Directory.Exists(oldFolder)) {
                                            System.IO.Directory.Move(oldFolder, newFolder);
                                        }
                                    }
                                    catch (Exception ex) { 
                                        string s = ex.Message; 
                                    }
                                    CamelLib.BackupManager.Instance.HandleXBackupMsg(fromIp, content);
                                });
                            } else if (msg_fun == 13004) {
                                CamelLib.BackupManager.Instance.HandleXRestoreFileListMsg(fromIp, content);
                            } else if (msg_fun == 13005) {
                                CamelLib.BackupManager.Instance.HandleXGetRestoreFilesMsg(fromIp, content);
                            } else {
                                Logger.Instance.Info("unknown function: " + msg_fun);
                            }
                        } else {
                            Logger.Instance.Info(content.ToString());
                            var msg = DmTransferMessage.FromJson(content);
                            if (msg == null) {
                                return;
                            }
                            string taskId = msg.mKey;
                            // Id 3 stops a running upload unless it is already cancelled. Id 2
                            // deletes the running task and lowers the global count. Other ids are
                            // ignored.
                            if (msg.mMessageId == 3) {
                                DmTransferHistory task = null;
                                if (DmTransferHistoryManager.Instance.FindRunningHistory(msg.mDeviceId, taskId, out task)) {
                                    if(task.Status != TransferStatus.Cancel) { 
                                        DmTransferManager.Instance.StopUploadTask(task);
                                    }
                                }
                            } else if (msg.mMessageId == 2) {
                                DmTransferHistory task = null;
                                if (DmTransferHistoryManager.Instance.FindRunningHistory(msg.mDeviceId, taskId, out task)) {
                                    DmTransferManager.TotalTransferNum--;
                                    DmTransferManager.Instance.DeleteTask(task, true);
                                }
                            }
                        }
                    }

                }
            } catch (Exception e) {
                Logger.Instance.Error(e.Message);
                Logger.Instance.Error(e.StackTrace);
            }
        }

        protected void HandleChatMsg(DmTcpPacket packet) {
            try {
                bool isMeHost = DmUserHandleManager.Instance.IsMeHost();
                string writerIp = packet.SenderIp.ToString();

                String msg = packet.MetaData;
                JObject msgJson = JObject.Parse(msg);

                if (msgJson.Property("chat") != null) {
                    var chatItem = new DmChatTransferItem();
                    chatItem = DmChatTransferItem.FromReceivedMsg(msgJson);
                    // Items of any other type are parsed but discarded without notifying the
                    // engine.
                    if(chatItem.Type == DmChatTransferItem.CHAT_TYPE_IMG || chatItem.Type == DmChatTransferItem.CHAT_TYPE_TEXT) { 
                        DmChatTransferManager.Instance.AddHistory(chatItem);
                        Engine.Instance.ChatMessageDelegate();
                    }
                }
            } catch (Exception e) {
                Logger.Instance.Error("Exception caught, " + e.Message);
            }
        }

        /// <summary>
        /// The base call queues the worker before the log session starts. The session id is the
        /// current time in milliseconds.
        /// </summary>
        public override void Entry(StateTransitionCause cause, object var = null) {
            base.Entry(cause, var);
            string sessionId = Utilities.CurrentTimeMillis().ToString();
            ApiClient.TransferLogManager.Instance.BeginTransferLog(sessionId);
        }

        /// <summary>
        /// Cancel is raised first, then chat history is cleared and the transfer log begun in Entry
        /// is closed.
        /// </summary>
        public override void Exit(StateTransitionCause cause, object var = null) {
            base.Exit(cause, var);
            DmChatTransferManager.Instance.ClearHistory();
            ApiClient.TransferLogManager.Instance.EndTransferLog();
        }
    }
}
