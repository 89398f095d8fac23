/*
 * Runs phone backup and restore requests through the PC's backup code, with its "Backup" subfolder
 * moved into a fresh temporary directory. The constructor redirects that subfolder and sets the
 * default-folder flag to "Y". Dispose deletes this phone's transfer tasks, puts both values back
 * and removes the directory. Requests either go straight to the BackupManager handlers with
 * LoopbackPhone.Ip as sender, or are posted over HTTP to the PC on port 9876. Replies the PC sends
 * to the phone show up in phone.Messages, read through NextMessage. PhoneServer plays the phone's
 * own HTTP server, which the PC pulls files from and to which it posts "complete".
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using FenbeRia;
using FenbeRia.BackupManager;
using Newtonsoft.Json.Linq;
using Xunit;
using CamelLib = FenbeRia.CamelLib;

namespace Security.Tests
{
    /// <summary>
    /// Phone backup and restore with the PC's backup folder in a temporary directory; what the PC
    /// answers over FSP reaches the LoopbackPhone.
    /// </summary>
    [Collection("LAN ports")]
    public class BackupTests : IClassFixture<LanTcpFixture>, IDisposable
    {
        /// <summary>
        /// xunit builds a new instance for each test, so each test gets its own directory and never
        /// sees another test's files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "f3backup-" + Guid.NewGuid().ToString("N"));
        private readonly string backup;
        private readonly string oldBackup;
        private readonly string oldDefaultFlag;
        /// <summary>
        /// The id always starts with "bkup", so phone.Id.Substring(0, 4) used for folder names is
        /// "bkup". For example, the backup folder of platform "TestPhone" is "TestPhone_bkup".
        /// </summary>
        private readonly LoopbackPhone phone = new LoopbackPhone("bkup" + Guid.NewGuid().ToString("N"));

        public BackupTests()
        {
            backup = Path.Combine(dir, "Backup");
            Directory.CreateDirectory(backup);
            // TryGetValue leaves oldBackup null when there was no entry. Dispose then removes the
            // entry instead of restoring a value.
            RalteroFolderManager.SubFolder.TryGetValue("Backup", out oldBackup);
            RalteroFolderManager.SubFolder["Backup"] = backup;
            // Saved so Dispose can put the flag back after the test has forced it to "Y".
            oldDefaultFlag = IniFile.Instance.GetDefaultfoldFlag();
            IniFile.Instance.SetDefaultfoldFlag("Y");
        }

        public void Dispose()
        {
            // Tasks that the tests caused for this phone, such as the restore's INVITE, are
            // deleted before the phone goes away, so they do not linger in the shared history.
            foreach (DmTransferHistory h in DmTransferHistoryManager.Instance.GetAllTransferHistory())
            {
                if (h.RemoteDeviceId == phone.Id)
                {
                    DmTransferManager.Instance.DeleteTask(h, false);
                }
            }
            phone.Dispose();
            IniFile.Instance.SetDefaultfoldFlag(oldDefaultFlag);
            if (oldBackup != null)
            {
                RalteroFolderManager.SubFolder["Backup"] = oldBackup;
            }
            else
            {
                RalteroFolderManager.SubFolder.Remove("Backup");
            }
            // The recursive delete also removes the redirected backup folder and everything the
            // handlers created inside it.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Returns null after the timeout. Tests pass a short timeout together with Assert.Null to
        /// show that nothing more was sent. In each message, element 0 is read as a header (its
        /// "Method") and element 1 as the JSON body.
        /// </summary>
        private JObject[] NextMessage(int timeoutMs = 10000)
        {
            JObject[] msg;
            return phone.Messages.TryTake(out msg, timeoutMs) ? msg : null;
        }

        /// <summary>A backup request (fn 13003) for photos, as the phone sends it.</summary>
        private JObject BackupRequest(string sid, params string[] names)
        {
            // Ids are numbered from 1 in the order of the names. So ("a.jpg", "b.jpg") gives "1"
            // and "2", and the reply that leaves out a.jpg must carry id "2" for b.jpg.
            JArray ids = new JArray();
            for (int i = 0; i < names.Length; i++)
            {
                ids.Add(new JObject(new JProperty("name", names[i]), new JProperty("id", (i + 1).ToString())));
            }
            // The sid must be the one Bind returned for the request to be accepted. The platform
            // value becomes the folder prefix, as in "TestPhone_bkup".
            return new JObject(
                new JProperty("function", 13003),
                new JProperty("device", phone.Id),
                new JProperty("from", phone.Id),
                new JProperty("to", phone.PcId),
                new JProperty("sid", sid),
                new JProperty("platform", "TestPhone"),
                new JProperty("array", new JArray(new JObject(new JProperty("type", "image"), new JProperty("ids", ids)))));
        }

        [Fact]
        public void ABackupRequestFromAnUnpairedDeviceIsRefused()
        {
            // No Bind came first, so sid "12345" belongs to no pairing. The handler returns false,
            // sends nothing within a second and creates no device folder.
            Assert.False(CamelLib.BackupManager.Instance.HandleXBackupMsg(LoopbackPhone.Ip, BackupRequest("12345", "a.jpg")));
            Assert.Null(NextMessage(1000));
            Assert.False(Directory.Exists(Path.Combine(backup, "TestPhone_" + phone.Id.Substring(0, 4))));
        }

        [Fact]
        public void APairedPhoneIsToldWhichOfItsFilesAreNotBackedUpYet()
        {
            // Bind pairs the phone and gives the sid that the handler then accepts.
            string sid = phone.Bind("3141").sid;
            // The path is built with backslashes in the same form the handler compares against.
            // The record's FileName is this full path, not just "a.jpg".
            string photos = backup + "\\TestPhone_" + phone.Id.Substring(0, 4) + "\\photo";
            DmBackupItem done = new DmBackupItem();
            done.RemoteDeviceId = phone.Id;
            done.FileName = photos + "\\a.jpg";
            done.TargetPath = done.FileName;
            // The test expects 0 from the insert before relying on the record.
            Assert.Equal(0, DmBackupData.Instance.InsertBackupItem(done));
            try
            {
                // Both a.jpg and b.jpg are asked about. Because a.jpg already has a record under
                // the photo folder, the reply (function 13007) should list only b.jpg with its id
                // "2", and the photo folder should exist afterwards.
                Assert.True(CamelLib.BackupManager.Instance.HandleXBackupMsg(LoopbackPhone.Ip, BackupRequest(sid, "a.jpg", "b.jpg")));

                JObject reply = NextMessage()[1];
                Assert.Equal("13007", (string)reply["function"]);
                Assert.Equal(phone.Id, (string)reply["to"]);
                Assert.Equal(phone.PcId, (string)reply["from"]);
                Assert.Equal(phone.Id, (string)reply["device"]);
                JObject images = (JObject)reply["array"][0];
                Assert.Equal("image", (string)images["type"]);
                // Formatting.None gives compact JSON, so the exact string comparison does not
                // depend on whitespace.
                Assert.Equal("[{\"name\":\"b.jpg\",\"id\":\"2\"}]", images["ids"].ToString(Newtonsoft.Json.Formatting.None));
                Assert.True(Directory.Exists(photos));
            }
            finally
            {
                // In finally, so the record is gone even when an assertion fails and cannot affect
                // a later run.
                DmBackupData.Instance.DeleteBackupItem(phone.Id, done.FileName);
            }
        }

        [Fact]
        public void TheRestoreListNamesTheFilesOfEachBackedUpDevice()
        {
            // Two device folders are set up: this phone's "phone_bkup" with contacts and photos,
            // and "Other_9999" with one sms file. The reply has one entry per folder, with each
            // file name followed by ";".
            string mine = Path.Combine(backup, "phone_" + phone.Id.Substring(0, 4));
            Directory.CreateDirectory(Path.Combine(mine, "contacts"));
            Directory.CreateDirectory(Path.Combine(mine, "photo"));
            File.WriteAllText(Path.Combine(mine, "contacts", "c1.xml"), "x");
            File.WriteAllText(Path.Combine(mine, "photo", "p1.jpg"), "x");
            File.WriteAllText(Path.Combine(mine, "photo", "p2.jpg"), "x");
            Directory.CreateDirectory(Path.Combine(backup, "Other_9999", "sms"));
            File.WriteAllText(Path.Combine(backup, "Other_9999", "sms", "s1.xml"), "x");

            // Function 13004 asks for the restore list. The sid "77" was never bound, yet the
            // handler is expected to return true and answer.
            JObject request = new JObject(new JProperty("function", 13004), new JProperty("from", phone.Id),
                new JProperty("to", phone.PcId), new JProperty("sid", "77"));
            Assert.True(CamelLib.BackupManager.Instance.HandleXRestoreFileListMsg(LoopbackPhone.Ip, request));

            JObject reply = NextMessage()[1];
            Assert.Equal("13006", (string)reply["function"]);
            Assert.Equal(phone.Id, (string)reply["userimei"]);
            Assert.Equal(backup, (string)reply["rootpath"]);
            // The order of devices in the reply array is not fixed, so each one is found by its
            // devicename.
            JObject own = null, other = null;
            foreach (JObject device in (JArray)reply["array"])
            {
                if ((string)device["devicename"] == "phone_" + phone.Id.Substring(0, 4))
                {
                    own = device;
                }
                else if ((string)device["devicename"] == "Other_9999")
                {
                    other = device;
                }
            }
            Assert.Equal("c1.xml;", (string)own["contacts"]);
            // Contains is used instead of Equal because the order of p1 and p2 in the list is not
            // fixed.
            Assert.Contains("p1.jpg;", (string)own["photo"]);
            Assert.Contains("p2.jpg;", (string)own["photo"]);
            Assert.Equal("s1.xml;", (string)other["sms"]);
            // backup times are of this phone's own folder only
            Assert.Matches("^[0-9]{14}$", (string)reply["last_backup_time_contact"]);
            Assert.Equal("null", (string)reply["last_backup_time_sms"]);
        }

        [Fact]
        public void RestoreSendsTheAskedFilesAndNothingOutsideTheBackupFolder()
        {
            // The second name climbs out of the backup folder. Starting from
            // backup\phone_bkup\contacts, each "..\" goes up one level: phone_bkup, then backup,
            // then dir. So it resolves to dir\secret.txt.
            string mine = "phone_" + phone.Id.Substring(0, 4);
            Directory.CreateDirectory(Path.Combine(backup, mine, "contacts"));
            File.WriteAllText(Path.Combine(backup, mine, "contacts", "c1.xml"), "contact");
            File.WriteAllText(Path.Combine(dir, "secret.txt"), "not a backup");

            JObject item = new JObject(new JProperty("devicename", mine), new JProperty("seconddir", "contacts"),
                new JProperty("contacts", "c1.xml;..\\..\\..\\secret.txt;"));
            JObject request = new JObject(new JProperty("function", 13005), new JProperty("array", new JArray(item)));
            // Function 13005 asks for the files themselves. The request carries no from, to or
            // sid, only the device, folder and file list.
            Assert.True(CamelLib.BackupManager.Instance.HandleXGetRestoreFilesMsg(LoopbackPhone.Ip, request));

            // Exactly one INVITE is expected, for c1.xml with ext type "1". The null after 1.5 s
            // shows that no second offer was made for secret.txt.
            JObject[] invite = NextMessage();
            Assert.Equal("INVITE", (string)invite[0]["Method"]);
            Assert.EndsWith("c1.xml", (string)invite[1]["title"]);
            Assert.Equal("1", (string)invite[1]["raltero_ext_type"]);
            Assert.Null(NextMessage(1500));
        }

        /// <summary>Asks the PC over HTTP to back up these items, each {type, ids}, from the phone's server on this port.</summary>
        private void PostBackup(string sid, int port, params JObject[] items)
        {
            // "port" tells the PC where the phone's HTTP server listens. The body goes to the PC's
            // own server on the fixed port 9876, which must already be running (see
            // StartHttpBackup).
            JObject request = new JObject(new JProperty("device", phone.Id), new JProperty("imei", phone.Id),
                new JProperty("sid", sid), new JProperty("port", port), new JProperty("array", new JArray(items)));
            using (WebClient web = new WebClient())
            {
                web.UploadString("http://127.0.0.1:9876/camel/post/backup", request.ToString());
            }
        }

        private static JObject Item(string type, string id)
        {
            // One item with a single id, e.g. Item("image", "DCIM/x1.jpg") gives
            // {"type":"image","ids":["DCIM/x1.jpg"]}.
            return new JObject(new JProperty("type", type), new JProperty("ids", new JArray(id)));
        }

        /// <summary>The path the PC asks the phone for an item by.</summary>
        private static string ItemPath(string type, string id)
        {
            // The id is sent as Base64 of its UTF-8 bytes after the type. The tests expect image
            // items to be fetched under "photo" and movie items under "video".
            return "/camel/" + type + "/" + Convert.ToBase64String(Encoding.UTF8.GetBytes(id));
        }

        /// <summary>Pairs the phone over HTTP with the PC's HTTP server running; gives the sid.</summary>
        private string StartHttpBackup()
        {
            // The server is started and port 9876 awaited before pairing. With AuthOverHttp set,
            // Bind goes over HTTP, as PostBackup does afterwards.
            DmHttpServer.Instance.StartServer();
            FenbeRiaHttpFixture.WaitForPort(9876);
            phone.AuthOverHttp = true;
            return phone.Bind("2718").sid;
        }

        [Fact]
        public void AnHttpBackupPullsThePhotosFromThePhoneAndPostsComplete()
        {
            // The reply body is shorter than the file already on disk. The final byte comparison
            // only passes if the old content is fully replaced, with no tail left over.
            byte[] photo = Encoding.UTF8.GetBytes("jpeg bytes of a photo");
            string photos = Path.Combine(backup, "TestPhone_" + phone.Id.Substring(0, 4), "photo");
            string saved = Path.Combine(photos, "x1.jpg");
            // an older, longer file of the same name is replaced
            Directory.CreateDirectory(photos);
            File.WriteAllText(saved, "an older and longer copy of another photo");
            DmBackupItem app = new DmBackupItem();
            app.RemoteDeviceId = phone.Id;
            app.FileName = "apps/old.apk";
            // This record marks the app as backed up already, so the PC should not request it from
            // the phone.
            DmBackupData.Instance.InsertBackupItem(app);
            // Only the photo's path gets bytes; every other path, including the video's, gets a
            // 404.
            PhoneServer server = new PhoneServer(path => path == ItemPath("photo", "DCIM/x1.jpg") ? photo : null);
            try
            {
                string sid = StartHttpBackup();
                // the app is backed up already, the video is gone from the phone
                PostBackup(sid, server.Port, Item("app", "apps/old.apk"), Item("movie", "DCIM/gone.mp4"), Item("image", "DCIM/x1.jpg"));

                // Three requests are expected: two GETs in either order, sorted before comparing
                // so the photo GET comes first, then the "complete" POST. The app is never
                // requested, the video's 404 does not stop the run, and nothing more arrives
                // within 1.5 s.
                string[] got = { server.Next(), server.Next(), server.Next() };
                Assert.Equal(new[] { "GET " + ItemPath("photo", "DCIM/x1.jpg"), "GET " + ItemPath("video", "DCIM/gone.mp4") }, new[] { got[0], got[1] }.OrderBy(x => x));
                Assert.Equal("POST /camel/post/backup complete", got[2]);
                Assert.Null(server.Next(1500));
                // "complete" goes out before the file is closed and its record written
                for (int i = 0; i < 50 && !DmBackupData.Instance.IsBackupItemExist(phone.Id, "DCIM/x1.jpg"); i++)
                {
                    Thread.Sleep(100);
                }
                Thread.Sleep(200);
                Assert.Equal(photo, File.ReadAllBytes(saved));
            }
            finally
            {
                // Cleanup stops the PC's server and removes both records, the photo's by its
                // phone-side id and the app's by FileName.
                DmHttpServer.Instance.StopServer();
                server.Dispose();
                DmBackupData.Instance.DeleteBackupItem(phone.Id, "DCIM/x1.jpg");
                DmBackupData.Instance.DeleteBackupItem(phone.Id, app.FileName);
            }
        }

        [Fact]
        public void TwoHttpBackupsAtOnceEachPostCompleteToTheirOwnServer()
        {
            byte[] photo = Encoding.UTF8.GetBytes("jpeg bytes");
            // Both servers answer any path with the same bytes, so only the order of requests
            // matters here.
            PhoneServer first = new PhoneServer(path => photo);
            PhoneServer second = new PhoneServer(path => photo);
            try
            {
                string sid = StartHttpBackup();
                // With the gate reset, the first server records its GET but holds the answer, so
                // the first backup stays in the middle of its fetch.
                first.Gate.Reset();
                PostBackup(sid, first.Port, Item("image", "DCIM/a.jpg"));
                Assert.Equal("GET " + ItemPath("photo", "DCIM/a.jpg"), first.Next());
                // the second request comes while the first photo is still being fetched
                PostBackup(sid, second.Port, Item("image", "DCIM/b.jpg"));
                // The second backup runs to its own "complete" while the first is still held.
                // After the gate opens, the first backup's "complete" must reach the first server,
                // and no extra "complete" reaches the second.
                Assert.Equal("GET " + ItemPath("photo", "DCIM/b.jpg"), second.Next());
                Assert.Equal("POST /camel/post/backup complete", second.Next());
                first.Gate.Set();
                Assert.Equal("POST /camel/post/backup complete", first.Next());
                Assert.Null(second.Next(1000));
            }
            finally
            {
                // Disposing the servers opens their gates and closes their listeners; both photo
                // records are removed.
                DmHttpServer.Instance.StopServer();
                first.Dispose();
                second.Dispose();
                DmBackupData.Instance.DeleteBackupItem(phone.Id, "DCIM/a.jpg");
                DmBackupData.Instance.DeleteBackupItem(phone.Id, "DCIM/b.jpg");
            }
        }
    }

    /// <summary>
    /// The phone's HTTP server in a backup over HTTP: answers each GET, once Gate is set, with the
    /// bytes Files gives for its path (404 for null), one request at a time, and lists each request.
    /// </summary>
    sealed class PhoneServer : IDisposable
    {
        /// <summary>
        /// The gate starts set, so GETs are answered at once until a test resets it.
        /// </summary>
        public readonly int Port = TestPorts.FreeTcp();
        public readonly ManualResetEventSlim Gate = new ManualResetEventSlim(true);
        /// <summary>
        /// Filled by the Serve thread and drained by Next. Each entry is one request in arrival
        /// order.
        /// </summary>
        private readonly BlockingCollection<string> requests = new BlockingCollection<string>();
        private readonly HttpListener listener = new HttpListener();
        private readonly Func<string, byte[]> files;

        public PhoneServer(Func<string, byte[]> files)
        {
            this.files = files;
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            // A background thread does not keep the test process alive if the listener is never
            // closed.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>The next request, "GET path" or "POST path body"; null when none comes in time.</summary>
        public string Next(int timeoutMs = 10000)
        {
            string request;
            return requests.TryTake(out request, timeoutMs) ? request : null;
        }

        /// <summary>
        /// One request is handled at a time. While a GET waits on the gate, later requests to this
        /// server, POSTs included, wait as well.
        /// </summary>
        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext c = listener.GetContext();
                    string path = c.Request.Url.AbsolutePath;
                    if (c.Request.HttpMethod == "POST")
                    {
                        // The whole POST body is recorded after the path. The response is closed
                        // with the default status and no body.
                        requests.Add("POST " + path + " " + new StreamReader(c.Request.InputStream).ReadToEnd());
                        c.Response.Close();
                        continue;
                    }
                    // The GET is recorded before waiting on the gate, so Next sees it even while
                    // its answer is held back.
                    requests.Add("GET " + path);
                    Gate.Wait();
                    byte[] data = files(path);
                    if (data == null)
                    {
                        // A null from files becomes a 404 with no body.
                        c.Response.StatusCode = 404;
                    }
                    else
                    {
                        c.Response.ContentLength64 = data.Length;
                        c.Response.OutputStream.Write(data, 0, data.Length);
                    }
                    c.Response.Close();
                }
            }
            catch (Exception)
            {
                // the listener was closed
            }
        }

        public void Dispose()
        {
            // The gate is set first so a Serve thread held on it can continue. Closing the
            // listener then makes GetContext throw, which ends the loop.
            Gate.Set();
            listener.Close();
        }
    }
}
