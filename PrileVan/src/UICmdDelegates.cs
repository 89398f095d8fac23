/*
 * Execution bodies for UI commands. Each takes the command's parameters as object, casts them to a
 * string-keyed dictionary, and then either calls Engine.Instance to reach the current state or
 * goes straight to the transfer and network managers. Some catch exceptions, log them and return
 * false, while others let a missing key or wrong type throw. SendFiles sorts paths and chooses
 * between SendNormal (one transfer object per file) and SendBatch (one directory object per
 * category) using the BatchTransferStart threshold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenbeRia;
using ApiClient = FenbeRia.ApiClient;

namespace PrileVan
{
    /// <summary>
    /// Common delegates in UICmd
    /// </summary>
    public static class UICmdDelegates
    {
        /// <summary>
        /// Grouping threshold: more than 3 paths triggers sorting by category, and a category with
        /// more than 3 files goes as one batch. Example: 6 paths made of 4 images, 1 audio and 1
        /// other give one image batch and two single-file sends.
        /// </summary>
        public const int BatchTransferStart = 3;

        public static bool StateTransition(object parameters)
        {
            bool resutl = false;
            try
            {
                // Null parameters or a missing TransitionID key return false without a transition.
                // A missing TransitionReason or a wrong type throws inside the try, is logged, and
                // also returns false.
                if (parameters != null)
                {
                    StateID st;
                    StateTransitionCause cause;
                    object transitVar = null;
                    var curParameters = (Dictionary<string, object>)parameters;
                    if (curParameters.ContainsKey(UICmdParametersKey.TransitionID))
                    {
                        st = (StateID)curParameters[UICmdParametersKey.TransitionID];
                        cause = (StateTransitionCause)curParameters[UICmdParametersKey.TransitionReason];
                        // The extra value is optional and stays null when the key is absent.
                        if (curParameters.ContainsKey(UICmdParametersKey.TransitionVar))
                            transitVar = curParameters[UICmdParametersKey.TransitionVar];
                        Engine.Instance.Transition(st, cause, transitVar);
                        resutl = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.Message);
            }
            return resutl;
        }

        /// <summary>
        /// Only DeleteAll acts; other commands are accepted and still return true. A missing key or
        /// wrong type throws to the caller, as there is no try here.
        /// </summary>
        public static bool HandleTransferActionNoTarget(object parameters)
        {
            var curParameters = (Dictionary<string, object>)parameters;
            var messageAsHost = (bool)curParameters[UICmdParametersKey.TransferMessageAsHost];
            var command = (int)curParameters[UICmdParametersKey.TransferMessageCmd];
            if (command == (int)TransferCmdType.DeleteAll)
            {
                DmTransferManager.Instance.DeleteAllTask(messageAsHost);
            }
            return true;
        }

        public static bool HandleTransferAction(object parameters)
        {
            var curParameters = (Dictionary<string, object>)parameters;
            try
            {
                var history = (DmTransferHistory)curParameters[UICmdParametersKey.TransferHistory];
                var messageAsHost = (bool)curParameters[UICmdParametersKey.TransferMessageAsHost];
                var command = (int)curParameters[UICmdParametersKey.TransferMessageCmd];

                // Backslashes become forward slashes in the title sent to the peer, for example
                // C:\in\a.jpg becomes C:/in/a.jpg.
                string title = history.TargetPath;
                title = title.Replace("\\", "/");

                // Restart only restarts the local download and sends no message.
                if (command == (int)TransferCmdType.Restart)
                {
                    DmTransferManager.Instance.StartDownloadTask(history);
                }
                else
                {
                    DmTransferMessage msg = null;
                    // The constructor argument depends on whether this side was receiving the
                    // file.
                    if (history.TransType == TransferType.ReceiveFile)
                        msg = new DmTransferMessage(0);
                    else
                        msg = new DmTransferMessage(1);

                    // Stop and Delete each act locally and set the message's id and param; any
                    // other command leaves the message with its constructor defaults.
                    if (command == (int)TransferCmdType.Stop)
                    {
                        DmTransferManager.Instance.StopDownloadTask(history);
                        msg.mMessageId = 3;
                        msg.mParam = 7;
                    }
                    else if (command == (int)TransferCmdType.Delete)
                    {
                        DmTransferManager.Instance.DeleteTask(history, true);
                        msg.mMessageId = 2;
                        msg.mParam = 7;
                    }

                    // Finished transfers are handled only locally. Unfinished ones notify the
                    // peer, found by its IMEI, and nothing is sent when that user is no longer in
                    // the list.
                    if (history.Status != TransferStatus.Success)
                    {
                        msg.mDeviceId = Utilities.GetImei();
                        msg.mKey = history.Key;
                        msg.mTitle = title;
                        // send remote
                        var targetUser = DmUserHandleManager.Instance.FindUserByImei(history.RemoteDeviceId);
                        if (targetUser != null)
                        {
                            NetworkManager.Instance.SendTransferMessage(msg.ToJson(), messageAsHost, targetUser);
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including a missing key or wrong cast, is logged and reported as
                // false.
                Logger.Instance.Error(ex.Message);
                return false;
            }
        }

 

        /// <summary>
        /// Evict user from remote user list
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static bool EvictUser(object parameters)
        {
            // The target reaches the current state as the EvictUser message; true is returned
            // whether or not that state acts on it.
            var curParameters = (Dictionary<string, object>)parameters;
            var targetUser = (DmUserHandle)curParameters[UICmdParametersKey.EvictTarget];            
            Engine.Instance.HandleMessage(StateMessage.EvictUser, targetUser);

            return true;
        }

        /// <summary>
        /// Send folder
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static bool SendDir(object parameters)
        {
            return false;
        }


        /// <summary>
        /// Refuse or ack file transfer
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static bool GroupResponse(object parameters)
        {
            return false;
        }

        /// <summary>
        /// User confirmed that they are willing to use Raltero
        /// or denied it.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static bool HandleLoginRequest(object parameters)
        {            
            // The raw parameters object, not an unpacked value, is passed as the extra value for
            // LoginReqGranted.
            Engine.Instance.HandleMessage(StateMessage.LoginReqGranted, parameters);
            return true;
        }

        public static bool SendChatMsg(object parameters)
        {
            bool result = false;
            try
            {
                // A missing key or wrong type is caught and logged, leaving result false.
                if (parameters != null)
                {
                    var curParameters = (Dictionary<string, object>)parameters;
                    var content = (string)curParameters[UICmdParametersKey.Content];
                    var type = (int)curParameters[UICmdParametersKey.Type];
                    var subType = (int)curParameters[UICmdParametersKey.Subtype];
                    NetworkManager.Instance.SendChatMessage(content, type, subType);
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.Message);
            }

            // True once the chat message was handed to the network layer.
            return result;
        }

        /// <summary>
        /// Builds one transfer object per path, and if any path yields null, the whole send is
        /// abandoned before anything goes out. An empty array returns false at once. A null handle
        /// sends through SendFilesToRemote; otherwise the files go only to that user.
        /// </summary>
        private static bool SendNormal(string[] paths, DmUserHandle handle)
        {
            var result = false;
            if (paths.Length == 0)
                return result;

            Newtonsoft.Json.Linq.JObject[] fileList = null;

            try
            {
                fileList = new Newtonsoft.Json.Linq.JObject[paths.Length];
                for (int i = 0; i < paths.Length; ++i)
                {
                    var filePath = paths[i];
                    fileList[i] = DmTransferManager.CreateFileTransferObject(filePath, true);
                    if (fileList[i] == null)
                    {
                        return false;
                    }
                }

                
                if (handle == null)
                {
                    NetworkManager.Instance.SendFilesToRemote(fileList, null);
                }
                else
                {
                    NetworkManager.Instance.SendFilesToTarget(fileList, handle, null);
                }

                result = true;

                // Refreshes transfer listeners only after the send call returned without throwing.
                DmTransferManager.Instance.NotifyDataSetChanged();
            }
            catch (Exception ex)
            {
                // The failure is logged, and the newest log line is reported synchronously to the
                // event API under SendFilesFailed; result stays false.
                Logger.Instance.Error(ex.Message);
                var msg = Logger.Instance.GetLatestLog();
                ApiClient.EventApi.AddfailedInfoSync(msg, "SendFilesFailed");
            }

            return result;
        }

        /// <summary>
        /// Wraps all paths of one category in a single directory transfer object. It also hands the
        /// path list to the network call, where SendNormal passes null.
        /// </summary>
        private static bool SendBatch(string[] paths, DmUserHandle handle, string cate)
        {
            var result = false;
            if (paths.Length == 0)
                return false;

            Newtonsoft.Json.Linq.JObject[] fileList = null;
            
            try
            {
                fileList = new Newtonsoft.Json.Linq.JObject[1];
                fileList[0] = DmTransferManager.Instance.CreatDirTransferObject(paths, cate);
                if (fileList[0] == null)
                {
                    return false;
                }
              
                if (handle == null)
                {
                    NetworkManager.Instance.SendFilesToRemote(fileList, paths);
                }
                else
                {
                    NetworkManager.Instance.SendFilesToTarget(fileList, handle, paths);
                }

                result = true;

                DmTransferManager.Instance.NotifyDataSetChanged();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.Message);
                var msg = Logger.Instance.GetLatestLog();
                ApiClient.EventApi.AddfailedInfoSync(msg, "SendFilesFailed");
            }

            return result;
        }

        /// <summary>
        /// User file(s) to send
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static bool SendFiles(object parameters)
        {
            // Results are OR-ed, so true means at least one sub-send succeeded; null parameters or
            // a missing SendFilePath key give false.
            bool result = false;
            if (parameters != null)
            {
                var curParameters = (Dictionary<string, object>)parameters;


                if (curParameters.ContainsKey(UICmdParametersKey.SendFilePath))
                {
                    var paths = (string[])curParameters[UICmdParametersKey.SendFilePath];
                    if (curParameters.ContainsKey(UICmdParametersKey.SendFileAsHost))
                    {
                        var asHost = (bool)curParameters[UICmdParametersKey.SendFileAsHost];
                    }
                    // The SendFileTarget key must exist or the indexer throws; a null or
                    // non-handle value gives a null target, which routes through
                    // SendFilesToRemote.
                    var target = curParameters[UICmdParametersKey.SendFileTarget] as DmUserHandle;


                    var audios = new List<string>();
                    var images = new List<string>();
                    var others = new List<string>();

                    if (paths.Length > BatchTransferStart)
                    {
                        foreach (var path in paths)
                        {
                            // The category comes from the file name only: separators become '/'
                            // and the text after the last '/' is kept, so C:\music\a.mp3 gives
                            // a.mp3.
                            var name = path;
                            name = name.Replace(System.IO.Path.DirectorySeparatorChar, '/');
                            name = name.Substring(name.LastIndexOf('/') + 1);
                            var cat = DmTransferManager.GetRalteroCategoryByName(name);
                            if (cat == "audio")
                            {
                                audios.Add(path);
                            }
                            else if (cat == "image")
                            {
                                images.Add(path);
                            }
                            else
                            {
                                others.Add(path);
                            }
                        }


                        // A category of 1 to 3 files goes file by file; an empty category reaches
                        // SendNormal, which returns false.
                        if (audios.Count > BatchTransferStart)
                        {
                            result |= SendBatch(audios.ToArray(), target, "audio");
                        }
                        else
                        {
                            result |= SendNormal(audios.ToArray(), target);
                        }

                        if (images.Count > BatchTransferStart)
                        {
                            result |= SendBatch(images.ToArray(), target, "image");
                        }
                        else
                        {
                            result |= SendNormal(images.ToArray(), target);
                        }

                        // Files that are neither audio nor image are always sent one by one,
                        // however many there are.
                        result |= SendNormal(others.ToArray(), target);

                    }
                    else
                    {
                        // With 3 or fewer paths, no sorting happens and all of them go in one
                        // SendNormal call.
                        result |= SendNormal(paths, target);
                    }
                }
            }

            return result;
        }
    }
}
