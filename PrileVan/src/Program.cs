/*
 * A console front end for the engine. It creates the logger and ini file, points the engine's
 * callbacks at console output and starts the engine. It then reads lines and dispatches each one
 * as a command until "exit" or end of input, and stops the engine at the end. Callbacks store the
 * latest invite, login request and pairing id in static fields, and the later "join",
 * "grant"/"refuse" and "pin" commands act on them. PrintPeers and OnScan share peerCount to decide
 * whether a scan should print the peer list again.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using DravoTix;
using FenbeRia;
using FenbeRia.CamelLib;

namespace PrileVan
{
    /// <summary>
    /// Start of the engine. The main window that drove it is not in the project: the engine's
    /// callbacks print what the window showed, and each typed command does what one of its
    /// controls did.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed once at start and again for any unrecognised first word.
        /// </summary>
        const string Help = "commands: host | peers | invite N | join | grant | refuse | send MEMBER|all PATH... | chat TEXT | evict MEMBER"
            + " | stop N | restart N | delete N | deleteall | quit | pin PIN | exit  (MEMBER: number or IP; send, evict, stop, restart, delete alone list)";

        /// <summary>
        /// Each new invite replaces the previous one, and joining does not clear it, so "join" can
        /// be typed again for the same host.
        /// </summary>
        static DmWlanUser lastInvite;
        /// <summary>
        /// Not cleared after an answer, so a second "grant" or "refuse" answers the same packet
        /// again.
        /// </summary>
        static DmTcpPacket lastLoginReq;
        static string lastPairingId;
        /// <summary>
        /// -1 until the first listing, so it cannot equal any real peer count.
        /// </summary>
        static int peerCount = -1;

        public static void Main(string[] args)
        {
            Logger.Create();
            IniFile.CreateInstance();

            Engine engine = Engine.Instance;
            // All callbacks are set before Start so the first state entries are already printed.
            engine.OnStateEnterDelegate = (id, cause, v) => Console.WriteLine("state: {0} ({1})", id, cause);
            engine.OnInteractDelegate = OnInteract;
            engine.FileRecvDelegate = () => Console.WriteLine("files incoming");
            engine.ChatMessageDelegate = OnChat;
            engine.PropertyChanged += (s, e) =>
            {
                // PropertyChanged fires for every property, but only ConnectionStatus is shown.
                if (e.PropertyName == "ConnectionStatus")
                    Console.WriteLine("status: " + engine.ConnectionStatus);
            };
            BackupAuth.Instance.onAuthEventHandler = OnPairing;
            // Only Suspend and Resume are forwarded; other power modes are ignored.
            Microsoft.Win32.SystemEvents.PowerModeChanged += (s, e) =>
            {
                if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
                    engine.Suspend();
                else if (e.Mode == Microsoft.Win32.PowerModes.Resume)
                    engine.Resume();
            };
            // The window showed the transfer history from the start; reading it creates its table.
            DmTransferHistoryManager.Instance.GetAllTransferHistory();

            engine.Start();
            Console.WriteLine(Help);

            string line;
            // The loop ends on "exit" (surrounding spaces allowed) or on end of input, where
            // ReadLine returns null.
            while ((line = Console.ReadLine()) != null && line.Trim() != "exit")
            {
                try
                {
                    // An exception thrown by one command is printed, and the loop keeps reading.
                    Command(line.Trim());
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
            }
            engine.Stop();
            // Threads left behind by the network layer can keep Mono from ending the process.
            Environment.Exit(0);
        }

        static void Command(string line)
        {
            // Only spaces separate words, and runs of them collapse: "invite   2" gives ["invite",
            // "2"].
            string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;
            string arg = words.Length > 1 ? words[1] : null;
            switch (words[0])
            {
                case "host":
                    // Hosting a LAN group goes through the engine's command path, entering
                    // WlanStarting.
                    Transition(StateID.WlanStarting, StateTransitionCause.EngineStart, null);
                    break;
                case "peers":
                    // The scan reports back through OnScan later; PrintPeers shows the list known
                    // right now.
                    WlanManager.Instance.StartWlanScan(OnScan);
                    PrintPeers();
                    break;
                case "invite":
                    {
                        List<DmWlanUser> peers = new List<DmWlanUser>(DmWlanUserManager.Instance.GetUsers());
                        int n;
                        // Numbers are 1-based over the peer order at the moment of typing: "invite
                        // 2" sends to peers[1]. A missing or out-of-range number lists the peers
                        // instead.
                        if (arg != null && int.TryParse(arg, out n) && n >= 1 && n <= peers.Count)
                            WlanManager.Instance.SendInvitePacket(12, peers[n - 1]);
                        else
                            PrintPeers();
                    }
                    break;
                case "join":
                    if (lastInvite == null)
                        Console.WriteLine("no invite");
                    else
                        Transition(StateID.WlanJoining, StateTransitionCause.UserJoinWlan, lastInvite);
                    break;
                case "grant":
                case "refuse":
                    if (lastLoginReq == null)
                        Console.WriteLine("no login request");
                    else
                        Engine.Instance.Execute(new UICmdLoginResponse(lastLoginReq, words[0] == "grant"));
                    break;
                case "send":
                    {
                        DmUserHandle target = null;
                        // "send all" leaves target null. Any other target goes through Member,
                        // which returns null and prints the members when the target is missing or
                        // unknown, and then the command is dropped.
                        if (arg != "all" && (target = Member(arg)) == null)
                            break;
                        var parameters = new Dictionary<string, object>();
                        // Every word after the target is a path: "send 1 a.txt b.txt" gives
                        // ["a.txt", "b.txt"]. A path containing spaces therefore arrives as
                        // several paths.
                        string[] paths = new string[Math.Max(0, words.Length - 2)];
                        Array.Copy(words, 2, paths, 0, paths.Length);
                        parameters[UICmdParametersKey.SendFilePath] = paths;
                        parameters[UICmdParametersKey.SendFileTarget] = target;
                        Execute(new UICmd(UICmdType.SendFile, parameters, UICmdDelegates.SendFiles), "send");
                    }
                    break;
                case "chat":
                    if (arg != null)
                        Engine.Instance.Execute(new UICmdSendChatMsg(line.Substring(words[0].Length).Trim(), DmChatTransferItem.CHAT_TYPE_TEXT, 0));
                    break;
                case "evict":
                    {
                        DmUserHandle target = Member(arg);
                        if (target != null)
                            Engine.Instance.Execute(new UICmdEvictUser(target));
                    }
                    break;
                case "stop":
                case "restart":
                case "delete":
                    {
                        // The history is read fresh for each command, so numbers follow the list
                        // at that moment.
                        DmTransferHistory[] list = DmTransferHistoryManager.Instance.GetAllTransferHistory();
                        int n;
                        if (arg != null && int.TryParse(arg, out n) && n >= 1 && n <= list.Length)
                        {
                            TransferCmdType cmd = words[0] == "stop" ? TransferCmdType.Stop
                                : words[0] == "restart" ? TransferCmdType.Restart : TransferCmdType.Delete;
                            Execute(new UICmdTransfer(list[n - 1], cmd), words[0]);
                        }
                        else
                        {
                            for (int i = 0; i < list.Length; i++)
                                Console.WriteLine("  {0}. {1} {2} {3} {4}% {5} {6}", i + 1, list[i].TransType, list[i].Status,
                                    list[i].RemoteNick, list[i].Progress, list[i].FileName, list[i].TargetPath);
                        }
                    }
                    break;
                case "deleteall":
                    {
                        var parameters = new Dictionary<string, object>();
                        // Unlike UICmdTransfer this names no history entry, so it runs
                        // HandleTransferActionNoTarget.
                        parameters[UICmdParametersKey.TransferMessageCmd] = (int)TransferCmdType.DeleteAll;
                        parameters[UICmdParametersKey.TransferMessageAsHost] = false;
                        Execute(new UICmd(UICmdType.TransferMessage, parameters, UICmdDelegates.HandleTransferActionNoTarget), "deleteall");
                    }
                    break;
                case "quit":
                    // Sent straight to the current state as a message, not queued as a UICmd.
                    Engine.Instance.HandleMessage(StateMessage.UserQuit);
                    break;
                case "pin":
                    // Needs both a stored pairing id and a PIN word.
                    if (lastPairingId == null || arg == null)
                        Console.WriteLine("no pairing request");
                    else
                        BackupAuth.Instance.certifyCenter.BindFrom(lastPairingId, arg);
                    break;
                default:
                    Console.WriteLine(Help);
                    break;
            }
        }

        /// <summary>
        /// Packs the target state, cause and payload under the Transition keys so the
        /// UICmdDelegates.StateTransition delegate can perform the move.
        /// </summary>
        static void Transition(StateID id, StateTransitionCause reason, object @var)
        {
            var parameters = new Dictionary<string, object>();
            parameters[UICmdParametersKey.TransitionID] = id;
            parameters[UICmdParametersKey.TransitionReason] = reason;
            parameters[UICmdParametersKey.TransitionVar] = @var;
            Engine.Instance.Execute(new UICmd(UICmdType.Transition, parameters, UICmdDelegates.StateTransition));
        }

        /// <summary>
        /// Runs the command through the engine and prints its result when it is done.
        /// </summary>
        static void Execute(UICmd cmd, string name)
        {
            // The original delegate is read before the property is replaced; reading it inside the
            // lambda would reach the wrapper itself and recurse forever.
            UICmdExecutionDelegate run = cmd.ExecutionDelegate;
            cmd.ExecutionDelegate = (parameters) =>
            {
                // The result passes through unchanged, so the engine sees what the original
                // delegate returned.
                bool result = run(parameters);
                Console.WriteLine(name + ": " + (result ? "done" : "failed"));
                return result;
            };
            Engine.Instance.Execute(cmd);
        }

        /// <summary>
        /// A group member by its number or IP address; with none or an unknown one, the members
        /// are listed.
        /// </summary>
        static DmUserHandle Member(string arg)
        {
            List<DmUserHandle> members = new List<DmUserHandle>(DmUserHandleManager.Instance.RemoteUserList);
            int n;
            // A number is tried first: "evict 2" picks the second remote user. Text that is not a
            // valid number, or a number out of range, is then looked up as an IP address.
            if (arg != null && int.TryParse(arg, out n) && n >= 1 && n <= members.Count)
                return members[n - 1];
            DmUserHandle user = arg == null ? null : DmUserHandleManager.Instance.FindUserByIpAddress(arg);
            if (user == null)
            {
                Console.WriteLine(arg == null ? "members:" : "unknown member " + arg + "; members:");
                for (int i = 0; i < members.Count; i++)
                    Console.WriteLine("  {0}. {1} {2}", i + 1, members[i].DecodedName, members[i].IpAddr);
            }
            return user;
        }

        static void PrintPeers()
        {
            List<DmWlanUser> peers = new List<DmWlanUser>(DmWlanUserManager.Instance.GetUsers());
            // Recorded so OnScan can tell whether the list has changed since it was printed.
            peerCount = peers.Count;
            Console.WriteLine("peers:");
            for (int i = 0; i < peers.Count; i++)
                Console.WriteLine("  {0}. {1} {2}", i + 1, peers[i].Nick, peers[i].Ip);
        }

        static void OnScan(WlanManager.WlanUserScanResult result)
        {
            // Only a change in count reprints the list, so a peer swapped for another between
            // scans is not shown.
            if (new List<DmWlanUser>(DmWlanUserManager.Instance.GetUsers()).Count != peerCount)
                PrintPeers();
        }

        static void OnInteract(StateMessage msg, object @var)
        {
            if (msg == StateMessage.WlanInviteReceived)
            {
                lastInvite = (DmWlanUser)@var;
                Console.WriteLine("invite from {0} {1}: type join to accept", lastInvite.Nick, lastInvite.Ip);
            }
            else if (msg == StateMessage.LoginReqReceived)
            {
                lastLoginReq = (DmTcpPacket)@var;
                // The requester's name and address come from the packet's MetaData parsed as JSON;
                // MetaData that is not a JSON object makes JObject.Parse throw here.
                DmUserHandle user = new DmUserHandle(JObject.Parse(lastLoginReq.MetaData));
                Console.WriteLine("login request from {0} {1}: type grant or refuse", user.DecodedName, user.IpAddr);
            }
        }

        static void OnChat()
        {
            var list = DmChatTransferManager.Instance.ChatTransferHistoryList;
            // The newest message is taken to be the last entry in the history list.
            DmChatTransferItem item = list[list.Count - 1];
            // Only CRLF pairs become spaces; a lone "\n" is kept.
            Console.WriteLine("chat " + item.TextContent.Replace("\r\n", " "));
        }

        static void OnPairing(object sender, AuthEventArgs e)
        {
            Console.WriteLine("pairing {0}: {1}", e.id, e.code);
            // Every pairing event is printed, but only NEED_PIN stores the id that "pin" needs.
            if (e.code == AuthErrorCode.NEED_PIN)
            {
                lastPairingId = e.id;
                Console.WriteLine("type pin PIN");
            }
        }
    }
}
