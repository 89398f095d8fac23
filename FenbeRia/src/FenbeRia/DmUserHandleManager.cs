using System;
using System.Collections.Generic;

namespace FenbeRia
{
    /// <summary>
    /// The members of the current LAN group other than this machine, and this machine's own
    /// handle (singleton).
    /// </summary>
    public class DmUserHandleManager
    {
        private static readonly DmUserHandleManager instance = new DmUserHandleManager();

        private List<DmUserHandle> remoteUserList = new List<DmUserHandle>();

        public event Action<DmUserHandle> OnRemoteUserAdded;
        public event Action<DmUserHandle> OnRemoteUserRemoved;

        public static DmUserHandleManager Instance
        {
            get { return instance; }
        }

        public List<DmUserHandle> RemoteUserList
        {
            get { return remoteUserList; }
        }

        /// <summary>
        /// The host of the group this machine joined; null while this machine hosts.
        /// </summary>
        public DmUserHandle RemoteHost { get; set; }

        public DmUserHandle.MEMBER_TYPE HotspotMeType { get; set; }

        public bool IsMeHost()
        {
            return RemoteHost == null;
        }

        /// <summary>
        /// Adds the user at the end, or puts it in place of an equal one.
        /// </summary>
        public void AddUser(DmUserHandle user)
        {
            lock (remoteUserList)
            {
                int i = remoteUserList.IndexOf(user);
                if (i >= 0)
                {
                    remoteUserList[i] = user;
                }
                else
                {
                    remoteUserList.Add(user);
                }
            }
            OnRemoteUserAdded?.Invoke(user);
        }

        public void AddUser(int index, DmUserHandle user)
        {
            lock (remoteUserList)
            {
                remoteUserList.Remove(user);
                remoteUserList.Insert(index, user);
            }
            OnRemoteUserAdded?.Invoke(user);
        }

        public void RemoveUser(DmUserHandle user)
        {
            bool removed;
            lock (remoteUserList)
            {
                removed = remoteUserList.Remove(user);
            }
            if (removed)
            {
                OnRemoteUserRemoved?.Invoke(user);
            }
        }

        /// <summary>
        /// Removes every member and forgets the host.
        /// </summary>
        public void Clear()
        {
            DmUserHandle[] users;
            lock (remoteUserList)
            {
                users = remoteUserList.ToArray();
                remoteUserList.Clear();
                RemoteHost = null;
            }
            foreach (DmUserHandle user in users)
            {
                OnRemoteUserRemoved?.Invoke(user);
            }
        }

        public DmUserHandle FindUserByIpAddress(string ip)
        {
            lock (remoteUserList)
            {
                return remoteUserList.Find(u => u.IpAddr == ip);
            }
        }

        public DmUserHandle FindUserByImei(string imei)
        {
            lock (remoteUserList)
            {
                return remoteUserList.Find(u => u.UserProfile.Imei == imei);
            }
        }

        /// <summary>
        /// This machine's handle, with the local address that faces the remote one.
        /// </summary>
        public DmUserHandle GetLocalUserByRemote(string remoteIp)
        {
            DmUserHandle me = new DmUserHandle();
            me.IpAddr = LocalIpManager.Instance.ChooseLocalIpByRemote(remoteIp);
            me.HttpPort = DmFspMsg.DM_FHS_LISTENING_PORT; // DmHttpServer's port
            me.UserProfile.Imei = Utilities.GetImei();
            me.UserProfile.Name = IniFile.Instance.GetLocalDeviceName();
            me.UserProfile.RalteroOSType = VersionUtil.OsType;
            return me;
        }

        /// <summary>
        /// Counts one more missed heartbeat period for every member.
        /// </summary>
        public void MarkClientHeartBeatCount()
        {
            lock (remoteUserList)
            {
                foreach (DmUserHandle user in remoteUserList)
                {
                    user.ConnInactiveCount++;
                }
            }
        }
    }
}
