/*
 * Holds, for the whole process through Instance, the device id, session id and info array of a
 * backup peer. Callers set and read them directly, and nothing here checks or clears them. The
 * type names repeat those in BackupConts.
 */
using System.Collections.Generic;
using DravoTix;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Timers;

namespace FenbeRia.BackupManager
{
    public class DmBackupManager
    {
        public const string TypeContact = "contacts";
        public const string TypeSms = "sms";
        public const string TypeApp = "app";
        public const string TypePhoto = "photo";
        public const string TypeMusic = "music";
        public const string TypeVideo = "video";

        Dictionary<string,string[]> allIds = new Dictionary<string,string[]>();

        private string deviceId;
        private string sessionId;
        public static DmBackupManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Created when the type loads. The public constructor still lets other code build separate
        /// instances that do not share these values.
        /// </summary>
        private static DmBackupManager instance = new DmBackupManager();

        public string DeviceId
        {
            get { return deviceId; }
            set { deviceId = value; }
        }

        public string SessionId
        {
            get { return sessionId; }
            set { sessionId = value; }
        }

        public JArray InfoCollection { get; set; }

        public DmBackupManager()
        {
           
        }
    }
}
