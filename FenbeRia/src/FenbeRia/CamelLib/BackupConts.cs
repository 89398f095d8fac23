/*
 * Names the backup data categories used as keys in push requests. PushArrayItem pairs a file's
 * name with its id within one category.
 */
namespace FenbeRia.CamelLib
{
    public class BackupConts
    {
        public const string TypeContact = "contacts";
        public const string TypeSms = "sms";
        public const string TypeApp = "app";
        public const string TypePhoto = "photo";
        public const string TypeMusic = "music";
        public const string TypeVideo = "video";

        public struct PushArrayItem
        {
            public string name;
            public string id;
        }
    }
}
