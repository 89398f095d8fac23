using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FenbeRia
{
    /// <summary>
    /// A member of a LAN group, as exchanged in the login, heartbeat, logout and USER messages:
    /// {"userProfile": "&lt;profile JSON&gt;", "ipAddr": ..., "avatar": ..., "httpPort": ...}.
    /// Two handles are equal when IP address and IMEI are.
    /// </summary>
    public class DmUserHandle
    {
        public enum MEMBER_TYPE
        {
            CONNECTED,
            CREATOR,
            HOST,
            HOST_HOTSPOT,
            NORMAL_HOTSPOT_MEMBER,
        }

        public enum MEMBER_ROLE
        {
            MEMBER_ROLE_NORMAL,
        }

        /// <summary>
        /// Who the user is: {"imei", "name", "platform", "osType"}.
        /// </summary>
        public class Profile
        {
            public Profile()
            {
            }

            public Profile(JObject json)
            {
                Imei = (string)json["imei"];
                Name = (string)json["name"];
                RalteroPlatform = (string)json["platform"];
                RalteroOSType = (string)json["osType"];
            }

            public string Imei { get; set; }

            public string Name { get; set; }

            /// <summary>
            /// The phone model a phone reports; used in backup folder names.
            /// </summary>
            public string RalteroPlatform { get; set; }

            /// <summary>
            /// The operating system, e.g. "Windows6.1"; decides the path separator of folder sends.
            /// </summary>
            public string RalteroOSType { get; set; }

            public string ConvertToJsonString()
            {
                JObject json = new JObject();
                json.Add("imei", Imei);
                json.Add("name", Name);
                json.Add("platform", RalteroPlatform);
                json.Add("osType", RalteroOSType);
                return json.ToString(Formatting.None);
            }
        }

        private const int DEFAULT_MAX_CONN_INACTIVE_COUNT = 4;

        public DmUserHandle()
        {
            UserProfile = new Profile();
            Avatar = "";
            MaxConnInactiveCount = DEFAULT_MAX_CONN_INACTIVE_COUNT;
        }

        public DmUserHandle(JObject json) : this()
        {
            UserProfile = new Profile(JObject.Parse((string)json["userProfile"]));
            IpAddr = (string)json["ipAddr"];
            Avatar = (string)json["avatar"] ?? "";
            HttpPort = (int?)json["httpPort"] ?? 0;
        }

        public Profile UserProfile { get; private set; }

        public string IpAddr { get; set; }

        /// <summary>
        /// Base64 image, "" when the user has none.
        /// </summary>
        public string Avatar { get; set; }

        public int HttpPort { get; set; }

        public string DecodedName
        {
            get { return UserProfile.Name; }
        }

        public MEMBER_TYPE Type { get; set; }

        public MEMBER_ROLE Role { get; set; }

        /// <summary>
        /// Heartbeat periods missed since the last heartbeat.
        /// </summary>
        public int ConnInactiveCount { get; set; }

        public int MaxConnInactiveCount { get; set; }

        public void ResetConnInactiveCount()
        {
            ConnInactiveCount = 0;
        }

        /// <summary>
        /// The user as JSON; brief leaves the avatar out (sent as ""), as heartbeats and logouts do.
        /// </summary>
        public string ConvertToJsonString(bool brief)
        {
            JObject json = new JObject();
            json.Add("userProfile", UserProfile.ConvertToJsonString());
            json.Add("ipAddr", IpAddr);
            json.Add("avatar", brief ? "" : Avatar);
            json.Add("httpPort", HttpPort);
            return json.ToString(Formatting.None);
        }

        public override bool Equals(object obj)
        {
            DmUserHandle other = obj as DmUserHandle;
            return other != null && IpAddr == other.IpAddr && UserProfile.Imei == other.UserProfile.Imei;
        }

        public override int GetHashCode()
        {
            return (IpAddr ?? "").GetHashCode() ^ (UserProfile.Imei ?? "").GetHashCode();
        }
    }

    /// <summary>
    /// The hotspot role of this machine, as DmUserHandleManager.HotspotMeType holds it.
    /// </summary>
    public static class HotspotType
    {
        public const DmUserHandle.MEMBER_TYPE CLIENT_TYPE = DmUserHandle.MEMBER_TYPE.CONNECTED;
    }
}
