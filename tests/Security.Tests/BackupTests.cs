using System;
using System.IO;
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
        private readonly string dir = Path.Combine(Path.GetTempPath(), "f3backup-" + Guid.NewGuid().ToString("N"));
        private readonly string backup;
        private readonly string oldBackup;
        private readonly string oldDefaultFlag;
        private readonly LoopbackPhone phone = new LoopbackPhone("bkup" + Guid.NewGuid().ToString("N"));

        public BackupTests()
        {
            backup = Path.Combine(dir, "Backup");
            Directory.CreateDirectory(backup);
            RalteroFolderManager.SubFolder.TryGetValue("Backup", out oldBackup);
            RalteroFolderManager.SubFolder["Backup"] = backup;
            oldDefaultFlag = IniFile.Instance.GetDefaultfoldFlag();
            IniFile.Instance.SetDefaultfoldFlag("Y");
        }

        public void Dispose()
        {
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
            Directory.Delete(dir, true);
        }

        private JObject[] NextMessage(int timeoutMs = 10000)
        {
            JObject[] msg;
            return phone.Messages.TryTake(out msg, timeoutMs) ? msg : null;
        }

        /// <summary>A backup request (fn 13003) for photos, as the phone sends it.</summary>
        private JObject BackupRequest(string sid, params string[] names)
        {
            JArray ids = new JArray();
            for (int i = 0; i < names.Length; i++)
            {
                ids.Add(new JObject(new JProperty("name", names[i]), new JProperty("id", (i + 1).ToString())));
            }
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
            Assert.False(CamelLib.BackupManager.Instance.HandleXBackupMsg(LoopbackPhone.Ip, BackupRequest("12345", "a.jpg")));
            Assert.Null(NextMessage(1000));
            Assert.False(Directory.Exists(Path.Combine(backup, "TestPhone_" + phone.Id.Substring(0, 4))));
        }

        [Fact]
        public void APairedPhoneIsToldWhichOfItsFilesAreNotBackedUpYet()
        {
            string sid = phone.Bind("3141").sid;
            string photos = backup + "\\TestPhone_" + phone.Id.Substring(0, 4) + "\\photo";
            DmBackupItem done = new DmBackupItem();
            done.RemoteDeviceId = phone.Id;
            done.FileName = photos + "\\a.jpg";
            done.TargetPath = done.FileName;
            Assert.Equal(0, DmBackupData.Instance.InsertBackupItem(done));
            try
            {
                Assert.True(CamelLib.BackupManager.Instance.HandleXBackupMsg(LoopbackPhone.Ip, BackupRequest(sid, "a.jpg", "b.jpg")));

                JObject reply = NextMessage()[1];
                Assert.Equal("13007", (string)reply["function"]);
                Assert.Equal(phone.Id, (string)reply["to"]);
                JObject images = (JObject)reply["array"][0];
                Assert.Equal("image", (string)images["type"]);
                Assert.Equal("[{\"name\":\"b.jpg\",\"id\":\"2\"}]", images["ids"].ToString(Newtonsoft.Json.Formatting.None));
                Assert.True(Directory.Exists(photos));
            }
            finally
            {
                DmBackupData.Instance.DeleteBackupItem(phone.Id, done.FileName);
            }
        }

        [Fact]
        public void TheRestoreListNamesTheFilesOfEachBackedUpDevice()
        {
            string mine = Path.Combine(backup, "phone_" + phone.Id.Substring(0, 4));
            Directory.CreateDirectory(Path.Combine(mine, "contacts"));
            Directory.CreateDirectory(Path.Combine(mine, "photo"));
            File.WriteAllText(Path.Combine(mine, "contacts", "c1.xml"), "x");
            File.WriteAllText(Path.Combine(mine, "photo", "p1.jpg"), "x");
            File.WriteAllText(Path.Combine(mine, "photo", "p2.jpg"), "x");
            Directory.CreateDirectory(Path.Combine(backup, "Other_9999", "sms"));
            File.WriteAllText(Path.Combine(backup, "Other_9999", "sms", "s1.xml"), "x");

            JObject request = new JObject(new JProperty("function", 13004), new JProperty("from", phone.Id),
                new JProperty("to", phone.PcId), new JProperty("sid", "77"));
            Assert.True(CamelLib.BackupManager.Instance.HandleXRestoreFileListMsg(LoopbackPhone.Ip, request));

            JObject reply = NextMessage()[1];
            Assert.Equal("13006", (string)reply["function"]);
            Assert.Equal(phone.Id, (string)reply["userimei"]);
            Assert.Equal(backup, (string)reply["rootpath"]);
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
            string mine = "phone_" + phone.Id.Substring(0, 4);
            Directory.CreateDirectory(Path.Combine(backup, mine, "contacts"));
            File.WriteAllText(Path.Combine(backup, mine, "contacts", "c1.xml"), "contact");
            File.WriteAllText(Path.Combine(dir, "secret.txt"), "not a backup");

            JObject item = new JObject(new JProperty("devicename", mine), new JProperty("seconddir", "contacts"),
                new JProperty("contacts", "c1.xml;..\\..\\..\\secret.txt;"));
            JObject request = new JObject(new JProperty("function", 13005), new JProperty("array", new JArray(item)));
            Assert.True(CamelLib.BackupManager.Instance.HandleXGetRestoreFilesMsg(LoopbackPhone.Ip, request));

            JObject[] invite = NextMessage();
            Assert.Equal("INVITE", (string)invite[0]["Method"]);
            Assert.EndsWith("c1.xml", (string)invite[1]["title"]);
            Assert.Equal("1", (string)invite[1]["raltero_ext_type"]);
            Assert.Null(NextMessage(1500));
        }

        [Fact]
        public void AnHttpBackupPullsThePhotosFromThePhoneAndPostsComplete()
        {
            int port = TestPorts.FreeTcp();
            byte[] photo = Encoding.UTF8.GetBytes("jpeg bytes of a photo");
            string asked = null, posted = null;
            HttpListener phoneServer = new HttpListener();
            phoneServer.Prefixes.Add("http://127.0.0.1:" + port + "/");
            phoneServer.Start();
            Thread serving = new Thread(() =>
            {
                try
                {
                    for (int i = 0; i < 2; i++)
                    {
                        HttpListenerContext c = phoneServer.GetContext();
                        if (c.Request.HttpMethod == "POST")
                        {
                            posted = c.Request.Url.AbsolutePath + " " + new StreamReader(c.Request.InputStream).ReadToEnd();
                            c.Response.Close();
                        }
                        else
                        {
                            asked = c.Request.Url.AbsolutePath;
                            c.Response.ContentLength64 = photo.Length;
                            c.Response.OutputStream.Write(photo, 0, photo.Length);
                            c.Response.Close();
                        }
                    }
                }
                catch (HttpListenerException)
                {
                }
            });
            serving.Start();
            DmHttpServer.Instance.StartServer();
            FenbeRiaHttpFixture.WaitForPort(9876);
            try
            {
                phone.AuthOverHttp = true;
                string sid = phone.Bind("2718").sid;
                JObject request = new JObject(new JProperty("device", phone.Id), new JProperty("imei", phone.Id),
                    new JProperty("sid", sid), new JProperty("port", port),
                    new JProperty("array", new JArray(new JObject(new JProperty("type", "image"), new JProperty("ids", new JArray("DCIM/x1.jpg"))))));
                using (WebClient web = new WebClient())
                {
                    web.UploadString("http://127.0.0.1:9876/camel/post/backup", request.ToString());
                }

                Assert.True(serving.Join(10000), "the PC did not finish the backup");
                Assert.Equal("/camel/photo/" + Convert.ToBase64String(Encoding.UTF8.GetBytes("DCIM/x1.jpg")), asked);
                Assert.Equal("/camel/post/backup complete", posted);
                // "complete" goes out before the file is closed and its record written
                string saved = Path.Combine(backup, "TestPhone_" + phone.Id.Substring(0, 4), "photo", "x1.jpg");
                for (int i = 0; i < 50 && !DmBackupData.Instance.IsBackupItemExist(phone.Id, "DCIM/x1.jpg"); i++)
                {
                    Thread.Sleep(100);
                }
                Thread.Sleep(200);
                Assert.Equal(photo, File.ReadAllBytes(saved));
            }
            finally
            {
                DmHttpServer.Instance.StopServer();
                phoneServer.Close();
                DmBackupData.Instance.DeleteBackupItem(phone.Id, "DCIM/x1.jpg");
            }
        }
    }
}
