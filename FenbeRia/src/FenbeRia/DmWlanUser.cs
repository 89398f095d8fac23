using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace FenbeRia
{
    /// <summary>
    /// A device found on the LAN by the discovery probes of WlanManager.
    /// </summary>
    public class DmWlanUser
    {
        public DmWlanUser()
        {
        }

        public DmWlanUser(JObject json)
        {
            Ip = (string)json["ip"];
            Nick = (string)json["nick"];
        }

        public string Ip { get; set; }

        public string Nick { get; set; }

        /// <summary>
        /// When the device was last heard from, in milliseconds (Utilities.CurrentTimeMillis).
        /// </summary>
        public long LastTime { get; set; }

        public override string ToString()
        {
            JObject json = new JObject();
            json.Add("ip", Ip);
            json.Add("nick", Nick);
            return json.ToString(Newtonsoft.Json.Formatting.None);
        }
    }

    /// <summary>
    /// The devices found on the LAN, one per IP address (singleton).
    /// </summary>
    public class DmWlanUserManager
    {
        private static readonly DmWlanUserManager instance = new DmWlanUserManager();

        private List<DmWlanUser> users = new List<DmWlanUser>();

        public static DmWlanUserManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The host of the group joined last.
        /// </summary>
        public string GrpIp { get; set; }

        /// <summary>
        /// A copy of the list, so that callers may remove while they iterate.
        /// </summary>
        public DmWlanUser[] GetUsers()
        {
            lock (users)
            {
                return users.ToArray();
            }
        }

        /// <summary>
        /// Adds the user, replacing an earlier one with the same IP.
        /// </summary>
        public void Add(DmWlanUser user)
        {
            lock (users)
            {
                users.RemoveAll(u => u.Ip == user.Ip);
                users.Add(user);
            }
        }

        public void Remove(DmWlanUser user)
        {
            lock (users)
            {
                users.Remove(user);
            }
        }

        /// <summary>
        /// This machine as seen through the given local address.
        /// </summary>
        public DmWlanUser GetMe(string localIp)
        {
            DmWlanUser me = new DmWlanUser();
            me.Ip = localIp;
            me.Nick = IniFile.Instance.GetLocalDeviceName();
            me.LastTime = Utilities.CurrentTimeMillis();
            return me;
        }
    }
}
