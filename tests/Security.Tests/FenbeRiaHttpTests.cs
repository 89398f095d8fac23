/*
 * Checks FenbeRia's LAN transfers over HTTP end to end on loopback. It covers whole and resumed
 * downloads, files past 2 GB, folder trees, the share page, 404s, stop/restart/delete, records
 * read back at start, chunked internet downloads, API posts and chat. The test's AppDomain sends
 * and serves through DmHttpServer, while a second FenbeRiaPeer lives in its own AppDomain and is
 * reached through a remoting proxy. FenbeRiaHttpFixture builds both peers once per class and
 * points the default folder at a temporary directory. Each test's constructor and Dispose add and
 * remove each side as the other's peer, and the 'LAN ports' collection keeps xUnit from running
 * these tests beside other classes on the same ports.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using FenbeRia;
using FenbeRia.ApiClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// One side of a transfer or chat, driven as the engine drives FenbeRia. The other side runs
    /// in its own AppDomain, so each has its own singletons, as two PCs would; they meet on
    /// loopback. The peer of either side is 127.0.0.1 with this machine's id.
    /// </summary>
    public class FenbeRiaPeer : MarshalByRefObject
    {
        /// <summary>
        /// The handle for the other side, set by AddPeer and used by Send, Receive and Leave, so
        /// AddPeer must run before any of them.
        /// </summary>
        private DmUserHandle other;
        /// <summary>
        /// The transfer record this side last sent or took. Status, TargetPath, the waits, Stop,
        /// Restart, Delete and Listed all read it, so Send or Receive must come first.
        /// </summary>
        private DmTransferHistory current;

        /// <summary>
        /// Builds a new AppDomain that loads assemblies from this domain's base directory and
        /// returns a proxy to a peer created there. The caller owns the domain and must unload it,
        /// as the fixture and the records test do.
        /// </summary>
        public static FenbeRiaPeer InNewDomain(out AppDomain domain)
        {
            domain = AppDomain.CreateDomain("peer", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            return (FenbeRiaPeer)domain.CreateInstanceAndUnwrap(typeof(FenbeRiaPeer).Assembly.FullName, typeof(FenbeRiaPeer).FullName);
        }

        /// <summary>
        /// Returning null gives the remoting proxy an unlimited lease, so the fixture's Receiver
        /// stays reachable however long the test class runs.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>Starts the log and reads the transfer records back, as a start of the program does.</summary>
        public void Init()
        {
            // The lock keeps two callers in this domain from both seeing no logger and both
            // creating one. The peer's domain has its own Logger static and creates its own.
            lock (typeof(Logger))
            {
                if (Logger.Instance == null)
                {
                    Logger.Create();
                }
            }
            // The returned list is discarded; only the loading of stored records matters here.
            DmTransferHistoryManager.Instance.GetAllTransferHistory();
        }

        /// <summary>The status of the record this side keeps for the transfer with that key, or null.</summary>
        public string StatusOf(string key)
        {
            // Searches every record this side holds by Key, and the first match wins if keys
            // repeat.
            DmTransferHistory h = DmTransferHistoryManager.Instance.GetAllTransferHistory().FirstOrDefault(x => x.Key == key);
            return h == null ? null : h.Status.ToString();
        }

        /// <summary>Deletes every transfer with the peer (only these tests use this machine's own id as a peer).</summary>
        public void Clean()
        {
            foreach (DmTransferHistory h in DmTransferHistoryManager.Instance.GetAllTransferHistory())
            {
                // Only the peer carries this machine's id, because AddPeer gives it that id, so
                // this picks out the test records and leaves any others alone.
                if (h.RemoteDeviceId == Utilities.GetImei())
                {
                    DmTransferManager.Instance.DeleteTask(h, false);
                }
            }
        }

        /// <summary>The other side joins this one's group; asHost: this side joined the other's.</summary>
        public void AddPeer(bool asHost)
        {
            // A new handle on each call, so a Leave followed by AddPeer (as the chat test does)
            // registers a fresh object rather than the removed one.
            other = new DmUserHandle();
            other.IpAddr = "127.0.0.1";
            // Both sides run on one machine and share its id; Clean and Receive's RemoteDeviceId
            // depend on that.
            other.UserProfile.Imei = Utilities.GetImei();
            other.UserProfile.Name = "peer";
            other.UserProfile.RalteroOSType = VersionUtil.OsType;
            DmUserHandleManager.Instance.AddUser(other);
            // With asHost the peer becomes RemoteHost; otherwise RemoteHost is cleared, leaving
            // this side as the group's host.
            DmUserHandleManager.Instance.RemoteHost = asHost ? other : null;
        }

        public void Leave()
        {
            // Undoes AddPeer and then deletes the peer's transfers, so the next test starts with
            // no records from this one.
            DmUserHandleManager.Instance.RemoteHost = null;
            DmUserHandleManager.Instance.RemoveUser(other);
            Clean();
        }

        /// <summary>Offers a file or folder to the peer (UICmdDelegates.SendNormal); gives the offer as sent.</summary>
        public string Send(string path)
        {
            // The returned node's JSON is what the other domain parses in Receive; the tests read
            // its 'path' and 'url' fields.
            JObject node = DmTransferManager.CreateFileTransferObject(path, true);
            NetworkManager.Instance.SendFilesToTarget(new JObject[] { node }, other, null);
            // Send does not hand back the record it made, so the record is found afterwards by the
            // peer's id and the node's path.
            DmTransferHistoryManager.Instance.FindRunningHistory(other.UserProfile.Imei, (string)node["path"], out current);
            return node.ToString();
        }

        /// <summary>Takes an offer as the engine does on an FSP INVITE (StateGroupConnected); with a
        /// backup type, as a phone's backup of that type.</summary>
        public bool Receive(string offer, long partialBytes, string backupType = null)
        {
            JObject content = JObject.Parse(offer);
            current = DmTransferHistory.FromReceivedMsg(content);
            current.TransType = TransferType.ReceiveFile;
            // The offer was built by the other domain's sender, so its owner is the remote device;
            // with a shared machine id this is also the id Clean matches.
            current.RemoteDeviceId = current.OwnerDeviceId;
            current.RemoteNick = other.DecodedName;
            // Starts at 0, and the backup branch below changes it to 1.
            current.TransFileType = 0;
            // A positive value tells the task how many bytes are already in the partial file. The
            // resume test passes 120000 for a 200000-byte file, so 80000 bytes remain to fetch.
            if (partialBytes > 0)
            {
                current.TransferBytes = partialBytes;
            }
            if (backupType != null)
            {
                // As the engine's start points it under the save folder.
                RalteroFolderManager.SubFolder["Backup"] = Path.Combine(IniFile.Instance.GetDefaultfold(), "Backup");
                current.TransFileType = 1;
                current.BackupFileType = backupType;
                current.RemotePlatform = "Android";
            }
            // Returns the manager's answer to adding the task. LAN receipts pass true here, while
            // the internet download test passes false.
            return DmTransferManager.Instance.AddDownloadTask(current, true);
        }

        public string Status
        {
            get { return current.Status.ToString(); }
        }

        public string TargetPath
        {
            get { return current.TargetPath; }
        }

        /// <summary>Waits while the transfer is queued or running; gives its status.</summary>
        public string WaitEnd(int timeoutMs)
        {
            // Polls every 50 ms until the status leaves Unknown, InQueue and Running or the time
            // runs out. A timeout therefore shows as one of those three names rather than as an
            // exception.
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < end && (current.Status == TransferStatus.Unknown || current.Status == TransferStatus.InQueue || current.Status == TransferStatus.Running))
            {
                Thread.Sleep(50);
            }
            Thread.Sleep(200); // the worker's TaskEnd follows the status
            return current.Status.ToString();
        }

        public void WaitRunning(int timeoutMs)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            // Polls at 10 ms, finer than WaitEnd, so the stop test can act soon after the transfer
            // starts. It returns quietly on timeout.
            while (DateTime.Now < end && current.Status != TransferStatus.Running)
            {
                Thread.Sleep(10);
            }
        }

        public void Stop()
        {
            DmTransferManager.Instance.StopDownloadTask(current);
        }

        public bool Restart()
        {
            return DmTransferManager.Instance.StartDownloadTask(current);
        }

        public void Delete()
        {
            DmTransferManager.Instance.DeleteTask(current, true);
        }

        public bool Listed
        {
            // True when the history list holds the object kept in current, or one equal to it by
            // DmTransferHistory's equality.
            get { return DmTransferHistoryManager.Instance.GetAllTransferHistory().Contains(current); }
        }

        /// <summary>
        /// Connects this side's NetworkManager to a group listening on loopback at that port; the
        /// chat test passes 31637, where the other domain listens.
        /// </summary>
        public void JoinHost(int port)
        {
            NetworkManager.Instance.JoinWlanGroup(IPAddress.Loopback, port);
        }

        public bool ClientConnected
        {
            // False before JoinHost has made a client, and false until that client has connected.
            get { return NetworkManager.Instance.TcpClient != null && NetworkManager.Instance.TcpClient.Connected; }
        }

        public void Chat(string text)
        {
            NetworkManager.Instance.SendChatMessage(text);
        }

        public void Disconnect()
        {
            // Needs JoinHost first, since it calls the client that JoinHost creates.
            NetworkManager.Instance.TcpClient.Disconnect();
        }
    }

    /// <summary>
    /// This side (the test's AppDomain) serves with DmHttpServer on its fixed port 9876 and the
    /// LAN TCP port; the receiver is a FenbeRiaPeer in another AppDomain. Received files go to a
    /// temporary default folder.
    /// </summary>
    public class FenbeRiaHttpFixture : IDisposable
    {
        /// <summary>
        /// Lives in the test's own AppDomain, so it shares singletons with the DmHttpServer and
        /// IniFile the tests touch directly.
        /// </summary>
        public readonly FenbeRiaPeer Sender = new FenbeRiaPeer();
        public readonly FenbeRiaPeer Receiver;
        /// <summary>
        /// A new folder name per fixture, so no run meets files from another; 'send' holds sources
        /// and 'recv' receives.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "f2http-" + Guid.NewGuid().ToString("N"));
        private readonly AppDomain domain;
        /// <summary>
        /// Saved in the constructor and written back in Dispose, so the tests leave the configured
        /// folders as they found them.
        /// </summary>
        private readonly string oldDefault;
        private readonly string oldScan;

        /// <summary>
        /// Both peers are initialised before either cleans, so each has loaded its records and can
        /// delete test leftovers from an earlier run.
        /// </summary>
        public FenbeRiaHttpFixture()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "send"));
            Directory.CreateDirectory(Path.Combine(Dir, "recv"));
            Sender.Init();
            Receiver = FenbeRiaPeer.InNewDomain(out domain);
            Receiver.Init();
            Sender.Clean();
            Receiver.Clean();
            // The scan folder is saved even though only the default folder changes here, because
            // the share-page test changes it.
            oldDefault = IniFile.Instance.GetDefaultfold();
            oldScan = IniFile.Instance.GetScanfold();
            // Received files land under Dir/recv, and the tests build their expected target paths
            // from this.
            IniFile.Instance.SetDefaultfold(Path.Combine(Dir, "recv"));
            DmHttpServer.Instance.StartServer();
            // Waits until 9876 accepts a connection before any test sends an offer.
            WaitForPort(9876);
        }

        public static void WaitForPort(int port)
        {
            // Tries up to 100 connects 50 ms apart, about five seconds, and returns on the first
            // success. If none succeeds it returns anyway, and a later step of the test fails
            // instead.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (TcpClient c = new TcpClient())
                    {
                        c.Connect(IPAddress.Loopback, port);
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }
        }

        public void Dispose()
        {
            // Stops serving, restores both saved folders, unloads the receiver's domain and then
            // removes Dir with everything received.
            DmHttpServer.Instance.StopServer();
            IniFile.Instance.SetDefaultfold(oldDefault);
            IniFile.Instance.SetScanfold(oldScan);
            AppDomain.Unload(domain);
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// Shares a collection with the other LAN test classes, so xUnit runs none of them at the same
    /// time as these.
    /// </summary>
    [Collection("LAN ports")]
    public class FenbeRiaHttpTests : IClassFixture<FenbeRiaHttpFixture>, IDisposable
    {
        private readonly FenbeRiaHttpFixture f;

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets fresh peer registrations with
        /// neither side as RemoteHost.
        /// </summary>
        public FenbeRiaHttpTests(FenbeRiaHttpFixture fixture)
        {
            f = fixture;
            f.Sender.AddPeer(false);
            f.Receiver.AddPeer(false);
        }

        public void Dispose()
        {
            // Removing both peers after each test also deletes their transfer records through
            // Clean.
            f.Sender.Leave();
            f.Receiver.Leave();
        }

        /// <summary>
        /// Fills the file with pseudo-random bytes seeded by the size, so one size gives the same
        /// content on every call. The name may include subfolders, which are created.
        /// </summary>
        private string NewFile(string name, int size)
        {
            string path = Path.Combine(f.Dir, "send", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] data = new byte[size];
            new Random(size).NextBytes(data);
            File.WriteAllBytes(path, data);
            return path;
        }

        private static HttpStatusCode Get(string path)
        {
            // 9876 is the fixed port DmHttpServer listens on.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:9876" + path);
            DmHttpClient.LeaveDotsAndSlashesEscaped(request.RequestUri);
            // Presents this machine's id, which is also the id AddPeer gives the peer.
            request.UserAgent = "id=" + Utilities.GetImei() + " tl= ";
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode;
                }
            }
            catch (WebException e) when (e.Response != null)
            {
                // Error statuses arrive as WebException; the filter catches only those carrying a
                // response, so connection failures still throw and fail the test.
                return ((HttpWebResponse)e.Response).StatusCode;
            }
        }

        [Fact]
        public void OfferedFile_IsDownloadedWhole_AndAPartialOneResumesByRange()
        {
            // First case: 300000 bytes must arrive byte for byte, with both sides' records ending
            // as Success.
            string whole = NewFile("whole.bin", 300000);
            Assert.True(f.Receiver.Receive(f.Sender.Send(whole), 0));
            Assert.Equal("Success", f.Receiver.WaitEnd(20000));
            Assert.Equal(File.ReadAllBytes(whole), File.ReadAllBytes(f.Receiver.TargetPath));
            Assert.Equal("Success", f.Sender.Status);

            // The same file again does not overwrite the first: it becomes name-1.ext.
            Assert.True(f.Receiver.Receive(f.Sender.Send(whole), 0));
            Assert.Equal("Success", f.Receiver.WaitEnd(20000));
            // GetFullPath normalises TargetPath before it is compared with the expected second
            // name.
            Assert.Equal(Path.Combine(f.Dir, "recv", "whole-1.bin"), Path.GetFullPath(f.Receiver.TargetPath));

            // The first half is already in name.dm; only the rest may come, or the file grows.
            string part = NewFile("part.bin", 200000);
            // Writes the source's first 120000 bytes as the partial file in the receive folder.
            File.WriteAllBytes(Path.Combine(f.Dir, "recv", "part.bin.dm"), File.ReadAllBytes(part).Take(120000).ToArray());
            // 120000 matches the partial file, so only 200000 - 120000 = 80000 bytes may come. Any
            // extra would make the result longer than the source and fail the compare.
            Assert.True(f.Receiver.Receive(f.Sender.Send(part), 120000));
            Assert.Equal("Success", f.Receiver.WaitEnd(20000));
            Assert.Equal(File.ReadAllBytes(part), File.ReadAllBytes(f.Receiver.TargetPath));

            // Past 2 GB too (sparse files: data only in the last 100000 bytes, half of it here).
            long twoGB = 1L << 31;
            // twoGB is 2^31 = 2147483648, one past int.MaxValue, so offsets must stay long. The
            // source is then 2147483648 + 100000 bytes long, with data only in its last 100000.
            byte[] tail = new byte[100000];
            new Random(3).NextBytes(tail);
            string big = Path.Combine(f.Dir, "send", "big.bin");
            using (FileStream fs = new FileStream(big, FileMode.Create))
            {
                fs.Seek(twoGB, SeekOrigin.Begin);
                fs.Write(tail, 0, tail.Length);
            }
            // The partial file holds the tail's first 50000 bytes at the same offset, so
            // partialBytes is 2147483648 + 50000 = 2147533648.
            using (FileStream fs = new FileStream(Path.Combine(f.Dir, "recv", "big.bin.dm"), FileMode.Create))
            {
                fs.Seek(twoGB, SeekOrigin.Begin);
                fs.Write(tail, 0, 50000);
            }
            Assert.True(f.Receiver.Receive(f.Sender.Send(big), twoGB + 50000));
            Assert.Equal("Success", f.Receiver.WaitEnd(20000));
            // One byte longer than the tail, so a read returning tail.Length shows the file ends
            // exactly where the source does.
            byte[] got = new byte[tail.Length + 1];
            using (FileStream fs = new FileStream(f.Receiver.TargetPath, FileMode.Open))
            {
                fs.Seek(twoGB, SeekOrigin.Begin);
                Assert.Equal(tail.Length, fs.Read(got, 0, got.Length));
            }
            Assert.Equal(tail, got.Take(tail.Length).ToArray());

            // A backup of an (empty) file the phone no longer has fails: it is neither taken as
            // received nor dropped from the list.
            string gone = NewFile("gone.txt", 0);
            // The offer goes out first and its source is deleted afterwards, so the receiver asks
            // for a file that no longer exists.
            string offer = f.Sender.Send(gone);
            File.Delete(gone);
            // Saved and restored in finally, since IniFile values outlive the test.
            string flag = IniFile.Instance.GetDefaultfoldFlag();
            IniFile.Instance.SetDefaultfoldFlag("Y");
            try
            {
                // The 'app' backup type sends the task down Receive's backup branch.
                Assert.True(f.Receiver.Receive(offer, 0, "app"));
                Assert.Equal("Failed", f.Receiver.WaitEnd(20000));
                // The failed record must still be listed after the failure.
                Assert.True(f.Receiver.Listed);
            }
            finally
            {
                IniFile.Instance.SetDefaultfoldFlag(flag);
            }
        }

        [Fact]
        public void FolderRecordedBySendFilesToTarget_ArrivesWithItsTree()
        {
            // Three files at three depths plus an empty folder make four entries.
            string album = Path.Combine(f.Dir, "send", "album");
            NewFile(Path.Combine("album", "a.txt"), 1000);
            NewFile(Path.Combine("album", "sub", "b.bin"), 70000);
            NewFile(Path.Combine("album", "sub", "deeper", "c.bin"), 5);
            Directory.CreateDirectory(Path.Combine(album, "empty"));
            try
            {
                Assert.True(f.Receiver.Receive(f.Sender.Send(album), 0));
                Assert.Equal("Success", f.Receiver.WaitEnd(20000));

                string got = Path.Combine(f.Dir, "recv", "album");
                foreach (string file in Directory.GetFiles(album, "*", SearchOption.AllDirectories))
                {
                    // Maps each source file to the same relative path under the received album by
                    // cutting off the album prefix.
                    Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(got + file.Substring(album.Length)));
                }
                Assert.True(Directory.Exists(Path.Combine(got, "empty")));
                // Files under the copy number 3 and its top-level folders (sub, empty) number 2.
                // Minus 1 for sub, whose files are already counted, gives 3 + 2 - 1 = 4.
                Assert.Equal(4, Directory.GetFiles(got, "*", SearchOption.AllDirectories).Length + Directory.GetDirectories(got).Length - 1);

                // Once its file is gone, the list is made anew from the folder, each entry once.
                DmDirCacheFile recorded = new DmDirCacheFile();
                // Reads the list stored for the album, keyed by this machine's id and the album
                // path with forward slashes.
                recorded.ReadFile(Utilities.GetImei(), album.Replace(Path.DirectorySeparatorChar, '/'));
                // With the stored list deleted, a new reader has to build one from the folder;
                // equal counts show no entry was listed twice.
                recorded.DeleteFile();
                DmDirCacheFile anew = new DmDirCacheFile();
                anew.ReadFile(Utilities.GetImei(), album.Replace(Path.DirectorySeparatorChar, '/'));
                Assert.Equal(recorded.GetCount(), anew.GetCount());
            }
            finally
            {
                // Deletes the stored list whatever the outcome, so later runs start without it.
                DmDirCacheFile cache = new DmDirCacheFile();
                cache.ReadFile(Utilities.GetImei(), album.Replace(Path.DirectorySeparatorChar, '/'));
                cache.DeleteFile();
            }
        }

        [Fact]
        public void UnknownPaths_AndOffersTheSenderDeleted_Get404()
        {
            // A real file whose name goes through ChangetheFileName and URL escaping but was never
            // offered must get 404.
            string file = NewFile("never-offered.txt", 10);
            string name = Uri.EscapeDataString(FenbeRia.Utils.RalteroSecureManager.Instance.ChangetheFileName(file));
            Assert.Equal(HttpStatusCode.NotFound, Get("/media/db/fetch/folder/" + name + "/never-offered.txt"));
            Assert.Equal(HttpStatusCode.NotFound, Get("/no/such/page"));

            string url = (string)JObject.Parse(f.Sender.Send(NewFile("withdrawn.txt", 10)))["url"];
            url = url.Substring(url.IndexOf("/media/"));
            // The same path answers 200 while the offer stands and 404 once the sender deletes it.
            Assert.Equal(HttpStatusCode.OK, Get(url));
            f.Sender.Delete();
            Assert.Equal(HttpStatusCode.NotFound, Get(url));
        }

        [Fact]
        public void SharePage_ListsAndServesTheScanFolder_AndNothingOutsideIt()
        {
            // The scan folder is pointed at share, which holds a text file and a .cab file; the
            // fixture restores it in Dispose.
            string doc = NewFile(Path.Combine("share", "shared-doc.txt"), 10);
            NewFile(Path.Combine("share", "setup.cab"), 10);
            IniFile.Instance.SetScanfold(Path.GetDirectoryName(doc));
            using (WebClient client = new WebClient())
            {
                // /download/ returns the HTML listing of the scan folder.
                string page = client.DownloadString("http://127.0.0.1:9876/download/");
                Assert.Contains("shared-doc.txt", page);
                Assert.Contains("setup.cab", page);
                // Only the text file gets a preview link.
                Assert.Single(Regex.Matches(page, ":p<end>").Cast<Match>());
                // The script that the page loads must be served from /download/src/ with its
                // expected opening.
                Assert.StartsWith("/*! jQuery v1.11.1", client.DownloadString("http://127.0.0.1:9876/download/src/jquery-1.11.1.min.js"));

                // Takes the first href ending in the ':f<end>' marker. Fetching it must return the
                // shared document's exact bytes.
                string link = System.Text.RegularExpressions.Regex.Match(page, "href=\"(<start>[^\"]*:f<end>)\"").Groups[1].Value;
                Assert.Equal(File.ReadAllBytes(doc), client.DownloadData("http://127.0.0.1:9876/download/" + link));
            }
            // outside.txt lies two levels above share (Dir/send/share, then send, then Dir). A
            // link climbing there, in the same encrypted form, must still get 404.
            File.WriteAllText(Path.Combine(f.Dir, "outside.txt"), "not shared");
            Assert.Equal(HttpStatusCode.NotFound, Get("/download/<start>" + FenbeRia.Utils.RalteroSecureManager.AESEncrypt("/../../outside.txt") + ":f<end>"));
        }

        [Fact]
        public void StoppedRestartedAndDeletedTransfer_ChangesStatusAsTheManagerSays()
        {
            // Two million bytes, so the transfer is still under way when Stop is called.
            string file = NewFile("stopped.bin", 2000000);
            string offer = f.Sender.Send(file);
            // While this side's records are held, its server cannot answer, so the receiver is
            // stopped mid-request.
            lock (DmTransferHistoryManager.Instance.TransferHistoryList)
            {
                Assert.True(f.Receiver.Receive(offer, 0));
                // The sender's server is held up by the lock, so the receiver reaches Running but
                // cannot finish.
                f.Receiver.WaitRunning(5000);
                f.Receiver.Stop();
                // Stop must mark the task Paused at once, before the lock is released.
                Assert.Equal("Paused", f.Receiver.Status);
            }
            // Releasing the lock lets the held request go on, but the status must stay Paused.
            Assert.Equal("Paused", f.Receiver.WaitEnd(5000));
            // A paused transfer leaves nothing under the final name.
            Assert.False(File.Exists(Path.Combine(f.Dir, "recv", "stopped.bin")));

            // Restart returns true when the manager starts the task again, and the whole file must
            // then arrive.
            Assert.True(f.Receiver.Restart());
            Assert.Equal("Success", f.Receiver.WaitEnd(20000));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(f.Receiver.TargetPath));

            // Delete with true must take the record off the history list.
            f.Receiver.Delete();
            Assert.False(f.Receiver.Listed);
        }

        [Fact]
        public void TransferRecords_AreReadBackByTheNextStart()
        {
            // The count before the offer, so the test allows for any other unfinished records.
            int before = DmTransferManager.Instance.GetRunningTaskCount();
            string offer = f.Sender.Send(NewFile("pending.bin", 10));
            // The new record is one more that has not succeeded.
            Assert.Equal(before + 1, DmTransferManager.Instance.GetRunningTaskCount());
            // (ExecuteScalar by reflection: this project does not reference the SQLite assembly.)
            object scalar = typeof(SQLiteDBHelper).GetMethod("ExecuteScalar").Invoke(SQLiteDBHelper.Instance, new object[] { "select count(*) from history where int_field1<>" + (int)TransferStatus.Success, null });
            // Compares the stored rows whose status is not Success with the count above; the query
            // treats int_field1 as the status column.
            Assert.Equal(before + 1, Convert.ToInt32(scalar));
            AppDomain domain;
            // A new AppDomain with fresh singletons plays the next start. Its Init loads records
            // from storage, and the pending one must come back as Wait, found by the offer's path.
            FenbeRiaPeer restarted = FenbeRiaPeer.InNewDomain(out domain);
            try
            {
                restarted.Init();
                Assert.Equal("Wait", restarted.StatusOf((string)JObject.Parse(offer)["path"]));
            }
            finally
            {
                // Unloaded even on failure, so the extra domain does not outlive the test.
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void InternetDownloadWithoutLength_ArrivesWhole_AndItsDeleteLowersTheCountOnce()
        {
            // 300000 seeded bytes are sent chunked, so the response has no Content-Length and the
            // download must read to the end of the stream.
            byte[] data = new byte[300000];
            new Random(5).NextBytes(data);
            HttpListener server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + TestPorts.FreeTcp() + "/");
            server.Start();
            // The callback serves only the first request.
            server.BeginGetContext(ar =>
            {
                HttpListenerResponse response = server.EndGetContext(ar).Response;
                response.SendChunked = true;
                response.OutputStream.Write(data, 0, data.Length);
                response.Close();
            }, null);
            // A record built by hand for an internet download into Dir/recv/web.bin.
            DmTransferHistory h = new DmTransferHistory();
            h.TransType = TransferType.DownloadFromInternet;
            h.RemoteDeviceId = "internet";
            h.FileName = "web.bin";
            h.FileURL = server.Prefixes.First() + "web.bin";
            h.TargetPath = Path.Combine(f.Dir, "recv", "web.bin");
            // Adding the task raises the count by 1 and success lowers it by 1. Deleting the
            // finished task must not lower it again, so the sum ends at 0.
            int count = 0;
            ManualResetEvent ended = new ManualResetEvent(false);
            // TaskEnd lowers the count when the download succeeds.
            DmTransferManager.Instance.OnRunningTaskCountChanged = delta =>
            {
                // The test reads count only after ended is set and the delete has returned.
                count += delta;
                if (delta < 0)
                {
                    ended.Set();
                }
            };
            try
            {
                Assert.True(DmTransferManager.Instance.AddDownloadTask(h, false));
                Assert.True(ended.WaitOne(20000));
                Assert.Equal(data, File.ReadAllBytes(h.TargetPath));
                DmTransferManager.Instance.DeleteTask(h, false);
                Assert.Equal(0, count);
            }
            finally
            {
                // Cleared so later tests do not feed this test's counter.
                DmTransferManager.Instance.OnRunningTaskCountChanged = null;
                server.Close();
            }
        }

        [Fact]
        public void CommonFiles_ListsTheFilesInItsFolder()
        {
            // Read with '' as the default, so an unset key can be deleted in finally rather than
            // written back empty.
            string old = IniFile.Instance.GetString("Info", "FileSavePath", "");
            IniFile.Instance.SetFileSavePath(Path.Combine(f.Dir, "resources"));
            try
            {
                string file = Path.Combine(ResourcesManager.ResourceBase, "Common", "notes.txt");
                File.WriteAllText(file, "notes");
                Assert.Contains("notes.txt", ResourcesManager.Instance.CommonFiles.Select(r => r.Name));
                File.Delete(file);
            }
            finally
            {
                // An empty old value means the key was absent, so it is removed rather than set.
                if (old == "")
                {
                    IniFile.Instance.DeleteKey("Info", "FileSavePath");
                }
                else
                {
                    IniFile.Instance.SetFileSavePath(old);
                }
            }
        }

        [Fact]
        public void UpdateUserVersion_PutsToTheUsersOwnPath()
        {
            HttpListener server = new HttpListener();
            // UserServer is pointed at a local listener on a free port so the request can be
            // inspected.
            int port = TestPorts.FreeTcp();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            string old = IniFile.Instance.GetString("ApiConfig", "UserServer", "");
            try
            {
                IniFile.Instance.WriteValue("ApiConfig", "UserServer", "127.0.0.1:" + port);
                // UpdateUserVersion runs on its own thread because it waits for the answer that
                // this thread gives only after GetContext returns.
                Thread put = new Thread(() => UserApi.UpdateUserVersion("u42"));
                put.Start();
                HttpListenerContext context = server.GetContext();
                // Closing the response with its default 200 status answers the call, so the thread
                // can finish.
                context.Response.Close();
                put.Join();
                // Only the path is checked: the user id becomes the last segment of /v3/users/.
                Assert.Equal("/v3/users/u42", context.Request.Url.AbsolutePath);
            }
            finally
            {
                if (old == "")
                {
                    IniFile.Instance.DeleteKey("ApiConfig", "UserServer");
                }
                else
                {
                    IniFile.Instance.WriteValue("ApiConfig", "UserServer", old);
                }
                server.Close();
            }
        }

        [Fact]
        public void ChatMessage_ReachesTheHostsChatMessageReceived()
        {
            // This domain's NetworkManager listens on 31637, the port the peer then joins.
            BlockingMessages got = new BlockingMessages();
            ChatMessageReceivedEventHandler handler = (s, e) => got.Add(e.TcpPacket.MetaData);
            NetworkManager.Instance.ChatMessageReceived += handler;
            NetworkManager.Instance.StartTcpListening();
            FenbeRiaHttpFixture.WaitForPort(31637);
            try
            {
                // The receiver re-adds this side as RemoteHost, so this side is its host when it
                // joins.
                f.Receiver.Leave();
                f.Receiver.AddPeer(true);
                f.Receiver.JoinHost(31637);
                // Polls up to 100 times at 50 ms, about five seconds, for the client to connect.
                for (int i = 0; i < 100 && !f.Receiver.ClientConnected; i++)
                {
                    Thread.Sleep(50);
                }
                f.Receiver.Chat("hello from the other side");
                string msg = got.Take(5000);
                Assert.NotNull(msg);
                // The handler stored the packet's raw metadata, and the text sent must be its
                // 'content' field.
                Assert.Equal("hello from the other side", (string)JObject.Parse(msg)["content"]);
            }
            finally
            {
                // Disconnects the peer before stopping the listener, then detaches the handler so
                // later tests do not add to this collection.
                f.Receiver.Disconnect();
                NetworkManager.Instance.StopTcpListening();
                NetworkManager.Instance.ChatMessageReceived -= handler;
            }
        }
    }
}
