/*
 * Controls Windows Wi-Fi for a hosted hotspot and for joining other networks. Starting and
 * stopping the hotspot, ICS sharing and IP settings go through CmdClient. Scanning, connecting and
 * disconnecting use a NativeWifi WlanClient, created once in the static constructor, and always
 * act on its first interface. That interface's notification handler links the asynchronous parts:
 * it releases the scan wait in BeginScanHotspots and records connect failures in lastConnectError,
 * which ConnectToWifi resets before its retries and reads after them. HostedInfo holds the hotspot
 * details; StartHostednetwork fills it, the stop methods clear it, and IsVirtualWifi matches
 * adapters against its MAC.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Net.NetworkInformation;
using System.Diagnostics;
using Microsoft.Win32;
using NativeWifi;
using System.Linq;
using SolriTor;
using System.Net.Sockets;

namespace FenbeRia
{
    public static class VirtualWifi
    {
        /// <summary>
        /// P/Invoke declaration of wininet's InternetGetConnectedState, which reports the
        /// connection kind through the flags enum below.
        /// </summary>
        [DllImport("wininet.dll", CharSet = CharSet.Auto)]
        private static extern bool InternetGetConnectedState(ref InternetConnectionState_e lpdwFlags,int dwReserved);
        /// <summary>
        /// Bit flags filled in by InternetGetConnectedState; several can be set at once.
        /// </summary>
        [Flags]
        enum InternetConnectionState_e
        {

            INTERNET_CONNECTION_MODEM = 0x1,
            INTERNET_CONNECTION_LAN = 0x2,
            INTERNET_CONNECTION_PROXY = 0x4,
            INTERNET_RAS_INSTALLED = 0x10,
            INTERNET_CONNECTION_OFFLINE = 0x20,
            INTERNET_CONNECTION_CONFIGURED = 0x40,


        }

        /// <summary>
        /// Signalled by OnWlanNotification when a scan completes, and waited on by the scan worker.
        /// Auto-reset, so each Set releases one wait.
        /// </summary>
        private static AutoResetEvent scanCompleteEvent = new AutoResetEvent(false);

        /// <summary>
        /// Stays null if creating the client throws in the static constructor; every WLAN method
        /// checks for that, directly or by catching the exception.
        /// </summary>
        private static WlanClient wlanClient = null;

        /// <summary>
        /// Shared hotspot state. StartHostednetwork passes it by ref to CmdClient, and both stop
        /// methods reset it whether or not the stop succeeded.
        /// </summary>
        public static HostednetworkInfo HostedInfo = new HostednetworkInfo();

        /// <summary>
        /// Written on the WLAN notification thread by OnWlanNotification and read by ConnectToWifi
        /// after its retry loop. It is reset to Success at the start of each connect.
        /// </summary>
        public static ConnectResult lastConnectError = ConnectResult.Success;

        /// <summary>
        /// Outcome of ConnectToWifi. KeyMismatch is reported only when the notification handler saw
        /// the matching failure reason.
        /// </summary>
        public enum ConnectResult
        {
            Success,
            CommonError,
            KeyMismatch,
        }

        /// <summary>
        /// Runs once, before the first use of the class, so wlanClient and its subscription exist
        /// before any scan or connect.
        /// </summary>
        static VirtualWifi()
        {
            try
            {
                wlanClient = new WlanClient();
                if (wlanClient.Interfaces.Length > 0)
                {
                    // Only the first interface is subscribed, so scan-complete and connect-failure
                    // notifications from other adapters are never seen.
                    wlanClient.Interfaces[0].WlanNotification += new WlanClient.WlanInterface.WlanNotificationEventHandler(OnWlanNotification);
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged and leaves wlanClient null or unsubscribed. Later
                // calls then fall back to their "no client" results.
                Logger.Instance.Error(ex.Message);
            }
        }

        /// <summary>
        /// 开启虚拟热点
        /// </summary>
        public static int StartHostednetwork(string ssid, string key)
        {
            // Returned unchanged when CmdClient throws before StartHotspot gives a value.
            int startret = 2;
            CmdClient client = null;
            try
            {
                client = CmdClient.Instance;
                // The SSID is stored before the call, so HostedInfo holds it even if the start
                // fails.
                HostedInfo.Ssid = ssid;
                startret = client.StartHotspot(ssid, key, ref HostedInfo);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.Message);
                
                // The message just logged is read back and sent to the event API under the
                // "StarTHostspotFailed" tag.
                String failMsg = Logger.Instance.GetLatestLog();
                // add event api
                ApiClient.EventApi.AddfailedInfoSync(failMsg, "StarTHostspotFailed");
            }

            return startret;
        }

        /// <summary>
        /// 关闭虚拟热点
        /// </summary>
        public static int StopHostednetwork()
        {
            // Returned unchanged when CmdClient throws before StopHotspot gives a value.
            int stopret = 2;
            CmdClient client = null;
            try
            {
                client = CmdClient.Instance;
                stopret = client.StopHotspot();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.Message);
            }
            finally
            {
                // Runs in finally, so local hotspot state is cleared even when the stop request
                // failed.
                HostedInfo.Reset();
            }

            return stopret;
        }

        /// <summary>
        /// 关闭虚拟热点，不等待返回
        /// </summary>
        public static void StopHostednetworkNoResult()
        {
            CmdClient client = null;
            try
            {
                // Uses its own CmdClient rather than the shared Instance, and must open the
                // connection itself before sending the stop.
                client = new CmdClient();
                client.CreateConnection();
                client.StopHotspotNoResult();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.Message);
            }
            finally
            {
                HostedInfo.Reset();
            }

        }

        /// <summary>
        /// 开启共享网络
        /// </summary>
        public static int OpenICS()
        {
            // Returned unchanged if the call throws before the out parameter is assigned;
            // otherwise OpenICS supplies the value.
            int ret = 4;
            CmdClient client = null;
            try
            {
                client = CmdClient.Instance;
                client.OpenICS(out ret);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.Message);
            }

            return ret;
        }

        /// <summary>
        /// 关闭共享网络
        /// </summary>
        public static int CloseICS()
        {
            // Same default and flow as OpenICS, but for closing sharing.
            int ret = 4;
            CmdClient client = null;
            try
            {
                client = CmdClient.Instance;
                client.CloseICS(out ret);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.Message);
            }

            return ret;
        }

        /// <summary>
        /// 异步扫描热点
        /// </summary>
        public static void BeginScanHotspots(Action<Wlan.WlanAvailableNetwork[]> action)
        {
            // The work runs on a pool thread, and the callback is invoked there too, not on the
            // caller's thread.
            ThreadPool.QueueUserWorkItem(obj =>
            {
                List<Wlan.WlanAvailableNetwork> validnetworks = new List<Wlan.WlanAvailableNetwork>();
                try
                {
                    if (null != wlanClient && wlanClient.Interfaces.Length != 0)
                    {
                        WlanClient.WlanInterface wlanIface = wlanClient.Interfaces[0];
                        // Cleared before Scan, so a completion signal left over from an earlier
                        // scan cannot end this wait early.
                        scanCompleteEvent.Reset();
                        wlanIface.Scan();
                        // Waits up to 30 seconds for the ScanComplete notification. The return
                        // value is ignored, so on timeout the current (possibly stale) list is
                        // read anyway.
                        scanCompleteEvent.WaitOne(30000);
                        Wlan.WlanAvailableNetwork[] availableNetworkList = wlanIface.GetAvailableNetworkList(0);
                        foreach (Wlan.WlanAvailableNetwork network in availableNetworkList)
                        {
                            string strSsid = GetStringForSSID(network.dot11Ssid);
                            // Only networks whose SSID passes SSIDTranslator.IsSsidAcceptable are
                            // handed to the callback.
                            if (SSIDTranslator.IsSsidAcceptable(strSsid))
                            {
                                validnetworks.Add(network);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("BeginScanHotspots(): " + ex.Message);
                }
                // Outside the try, so the callback always runs. It gets an empty array when there
                // is no client, no interface, or an exception.
                action(validnetworks.ToArray());
            });
        }

        /// <summary>
        /// Decodes only the first SSIDLength bytes as UTF-8; the rest of the fixed SSID buffer is
        /// ignored.
        /// </summary>
        public static string GetStringForSSID(Wlan.Dot11Ssid ssid)
        {
            return Encoding.UTF8.GetString(ssid.SSID, 0, (int)ssid.SSIDLength);
        }

        /// <summary>
        /// 主动断开热点
        /// </summary>
        public static bool DisconnectFromWifi(string ssid)
        {
            if (null == wlanClient)
            {
                Logger.Instance.Debug("no wlan client");
                return false;
            }

            if (wlanClient.Interfaces.Count() <= 0)
            {
                Logger.Instance.Debug("no wlan interface");
                return false;
            }

            // The SSID is only checked for being non-empty. Disconnect below drops whatever
            // network the first interface is joined to.
            if (null == ssid || "" == ssid)
            {
                return false;
            }

            try
            {
                WlanClient.WlanInterface wlanIface = wlanClient.Interfaces[0];
                wlanIface.Disconnect();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 生成连接热点的配置
        /// </summary>
        private static string PrepareProfile(Wlan.WlanAvailableNetwork network, string ssid, string key)
        {
            // Builds the profile XML from a template file in the executing assembly's directory. A
            // secured network without a supported algorithm yields "", which ConnectToWifi treats
            // as an error.
            StreamReader sr = null;
            string profile = "";

            string dllPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (network.securityEnabled)
            {
                Logger.Instance.Info("using wpa2.xml");
                sr = new StreamReader(dllPath + @"\" + @"profile_template_wpa2.xml");

                var authentication = "WPA2PSK";
                // Only PSK authentication is handled: RSNA_PSK maps to WPA2PSK, WPA_PSK to WPAPSK.
                // Any other algorithm, such as enterprise modes, gives "".
                switch (network.dot11DefaultAuthAlgorithm)
                {
                    case Wlan.Dot11AuthAlgorithm.RSNA_PSK:
                        authentication = "WPA2PSK";
                        break;
                    case Wlan.Dot11AuthAlgorithm.WPA_PSK:
                        authentication = "WPAPSK";
                        break;
                    default:
                        Logger.Instance.Debug(string.Format("auth algorithm not support: {0}", network.dot11DefaultAuthAlgorithm));
                        return "";
                }

                var encryption = "AES";
                var keymatType = "passPhrase";
                // WEP keys use the networkKey material type, while TKIP and CCMP (written as AES)
                // keep passPhrase.
                switch (network.dot11DefaultCipherAlgorithm)
                {
                    case Wlan.Dot11CipherAlgorithm.WEP:
                        encryption = "WEP";
                        keymatType = "networkKey";
                        break;
                    case Wlan.Dot11CipherAlgorithm.TKIP:
                        encryption = "TKIP";
                        break;
                    case Wlan.Dot11CipherAlgorithm.CCMP:
                        encryption = "AES";
                        break;
                    default:
                        Logger.Instance.Debug(string.Format("cipher algorithm not support: {0}", network.dot11DefaultCipherAlgorithm));
                        return "";
                }
                string xmlKey = System.Security.SecurityElement.Escape(key);
                // Template placeholders are {0} SSID, {1} key, {2} authentication, {3} encryption,
                // {4} key type. The SSID and key are XML-escaped so characters like & or < cannot
                // break the profile.
                profile = String.Format(sr.ReadToEnd(), System.Security.SecurityElement.Escape(ssid), xmlKey, authentication, encryption, keymatType);
                // Masks the escaped key in the log. An empty key is logged as is, since
                // String.Replace rejects an empty search string.
                Logger.Instance.Debug(string.IsNullOrEmpty(key) ? profile : profile.Replace(xmlKey, "******"));
            }
            else
            {
                Logger.Instance.Info("using open.xml");
                sr = new StreamReader(dllPath + @"\" + @"profile_template_open.xml");
                // The open template takes only the escaped SSID as {0}.
                profile = String.Format(sr.ReadToEnd(), System.Security.SecurityElement.Escape(ssid));
            }


            return profile;
        }


        /// <summary>
        /// Connects with the profile XML as a temporary profile, so nothing is saved in the system
        /// profile store.
        /// </summary>
        private static void ConnectToWifiWin7(WlanClient.WlanInterface wlanIface, Wlan.WlanAvailableNetwork network, string ssid, string profile)
        {
            wlanIface.Connect(
               Wlan.WlanConnectionMode.TemporaryProfile,
               Wlan.Dot11BssType.Any,
               profile);
        }


        /// <summary>
        /// Saves the profile for all users, overwriting any existing one, then connects by profile
        /// name using the SSID as that name.
        /// </summary>
        private static void ConnectToWifiXp(WlanClient.WlanInterface wlanIface, Wlan.WlanAvailableNetwork network, string ssid, string profile)
        {
            wlanIface.SetProfile(Wlan.WlanProfileFlags.AllUser, profile, true);
            wlanIface.Connect(
                Wlan.WlanConnectionMode.Profile,
                Wlan.Dot11BssType.Any,
                ssid);
        }


        public static ConnectResult ConnectToWifi(Wlan.WlanAvailableNetwork network, string key)
        {
            if (null == wlanClient)
            {
                Logger.Instance.Debug("no wlan client");
                return ConnectResult.CommonError;
            }

            if (wlanClient.Interfaces.Count() <= 0)
            {
                Logger.Instance.Debug("no wlan interface");
                return ConnectResult.CommonError;
            }

            string ssid = GetStringForSSID(network.dot11Ssid);

            // Requires the profile to be built first; "" means the security settings were not
            // supported.
            string profile = PrepareProfile(network, ssid, key);
            if (profile == "")
            {
                return ConnectResult.CommonError;
            }

            // Up to 10 attempts. Each loop first checks whether the target SSID is already
            // current, and breaks with retry still above zero.
            int retry = 10;
            // Cleared here so a KeyMismatch from an earlier connect cannot be reported for this
            // one.
            lastConnectError = VirtualWifi.ConnectResult.Success;
            WlanClient.WlanInterface wlanIface = wlanClient.Interfaces[0];
            for (; retry > 0; retry--)
            {
                try
                {
                    //判断是否已连接
                    try
                    {
                        Logger.Instance.Debug(string.Format("check if connected {0} via {1}. {2}", ssid, wlanIface.InterfaceName, retry));
                        // Reading CurrentConnection throws when the interface is not connected.
                        // That is swallowed, and the loop goes on to connect.
                        Wlan.WlanAssociationAttributes connectedNetwork = wlanIface.CurrentConnection.wlanAssociationAttributes;
                        string connectedSsid = GetStringForSSID(connectedNetwork.dot11Ssid);
                        if (connectedSsid == ssid)
                        {
                            Logger.Instance.Debug(string.Format("network {0} already connected", ssid));
                            break;
                        }
                    }
                    catch
                    {
                        //ignore
                    }

                    Logger.Instance.Debug(string.Format("Connecting to the network: ssid={0}, {1}", ssid, retry));
                    // XP connects through a stored profile; other versions use the
                    // temporary-profile path.
                    if (Utilities.IsWindowsXp)
                    {
                        ConnectToWifiXp(wlanIface, network, ssid, profile);
                    }
                    else
                    {
                        ConnectToWifiWin7(wlanIface, network, ssid, profile);
                    }
                    // Gives the asynchronous connect five seconds before the next loop checks the
                    // current SSID. Ten attempts can take roughly 50 seconds.
                    Thread.Sleep(5 * 1000);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(string.Format("Exception  {0},{1}", retry, ex.Message));
                }
            }

            // Retry is above zero only if the loop broke on a matching SSID. For example, a match
            // at the start of the third pass breaks with retry 8.
            if (retry > 0)
            {
                return ConnectResult.Success;
            }

            // After all attempts fail, KeyMismatch is returned only if the notification handler
            // set it during this connect.
            if (lastConnectError == ConnectResult.KeyMismatch)
            {
                return lastConnectError;
            }
            return ConnectResult.CommonError;
        }


        /// <summary>
        /// 设置Wifi静态IP
        /// </summary>
        public static bool SetStaticIpToWlan(string ip)
        {
            Logger.Instance.Debug("set wlan static ip: " + ip);
            // Null or empty input is rejected before any adapter is examined.
            if (null == ip || "" == ip)
            {
                return false;
            }
            NetworkInterface[] faces = NetworkInterface.GetAllNetworkInterfaces();

            NetworkInterface adapter = null;
            // There is no break, so when several WLAN adapters match, the last one in enumeration
            // order is used.
            foreach (NetworkInterface face in faces)
            {
                if (!IsRealWifiAdapter(face))
                {
                    continue;
                }
                adapter = face;
            }
            if (adapter == null)
            {
                return false;
            }

            {
                bool isAlreadyadd = false;
                // Only IPv4 addresses are compared, as strings, against the requested IP.
                foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        string ipToCheck = unicast.Address.ToString();
                        if (ipToCheck == ip)
                        {
                            isAlreadyadd = true;
                            break;
                        }
                    }
                }

                // If the address is already present, CmdClient is not called and the method
                // reports success.
                if (isAlreadyadd)
                {
                    Logger.Instance.Info(ip + " is already in virtual interface.");
                    return true;
                }


                {
                    CmdClient client = CmdClient.Instance;
                    // The adapter is passed by its connection name, and CmdClient's result becomes
                    // the return value.
                    return client.SetStaticIp(ip, adapter.Name);
                }
            }

        }

        /// <summary>
        /// 设置Wifi动态IP
        /// </summary>
        public static bool SetDynamicIpToWlan()
        {
            Logger.Instance.Debug("set wlan dynamic ip");
            NetworkInterface[] faces = NetworkInterface.GetAllNetworkInterfaces();

            NetworkInterface adapter = null;
            // Picks an adapter the same way as SetStaticIpToWlan: the last one that is a WLAN
            // interface.
            foreach (NetworkInterface face in faces)
            {
                if (!IsRealWifiAdapter(face))
                {
                    continue;
                }
                adapter = face;
            }
            if (adapter == null)
            {
                return false;
            }

            {
                CmdClient client = CmdClient.Instance;
                // The result of the request is not awaited, and this branch also returns false.
                client.SetDynamicIpNoResult(adapter.Name);
                return false;
            }

        }

        /// <summary>
        /// True as soon as any IPv4 unicast address on the interface equals expectedIp as a string.
        /// </summary>
        private static bool GetRalteroIPSucess(NetworkInterface ni, string expectedIp)
        {
            foreach (UnicastIPAddressInformation unicast in ni.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    string ip = unicast.Address.ToString();
                    if (ip == expectedIp)
                    {
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Rejoins a network through a profile already stored under the SSID's name, with up to
        /// three attempts.
        /// </summary>
        public static bool ConnectWithOutProfile(string ssid)
        {
            Logger.Instance.Debug(string.Format("Recover AP to {0}", ssid));
            if (null == ssid || "" == ssid)
            {
                return false;
            }

            if (null == wlanClient)
            {
                return false;
            }

            if (wlanClient.Interfaces.Count() <= 0)
            {
                return false;
            }

            // Success is recognised only by the check at the top of a pass. For example, finding
            // the SSID current at the start of the second pass breaks with retry 2 and returns
            // true.
            int retry = 3;
            for (; retry > 0; retry--)
            {
                try
                {
                    WlanClient.WlanInterface wlanIface = wlanClient.Interfaces[0];
                    Wlan.WlanAssociationAttributes connectedNetwork = wlanIface.CurrentConnection.wlanAssociationAttributes;
                    string connectedSsid = GetStringForSSID(connectedNetwork.dot11Ssid);
                    if (connectedSsid == ssid)
                    {
                        Logger.Instance.Debug(string.Format("network {0} connected", ssid));
                        break;
                    }

                    Logger.Instance.Debug(string.Format("Connect to {0}. {1}", ssid, retry));

                    // Waits up to 5000 ms for this attempt. Any exception, including reading
                    // CurrentConnection while disconnected, is logged, and the next attempt
                    // follows.
                    wlanIface.ConnectSynchronously(Wlan.WlanConnectionMode.Profile, Wlan.Dot11BssType.Any, ssid, 5000);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Debug(ex.Message);
                }
            }

            // Reached with zero only when no pass found the SSID connected.
            if (0 == retry)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs on the WLAN notification thread. Only two ACM codes are acted on, and all other
        /// sources and codes are ignored.
        /// </summary>
        private static void OnWlanNotification(Wlan.WlanNotificationData notifyData)
        {
            switch ((Wlan.WlanNotificationSource)notifyData.notificationSource)
            {
                case Wlan.WlanNotificationSource.ACM:
                    switch ((Wlan.WlanNotificationCodeAcm)notifyData.notificationCode)
                    {
                        case Wlan.WlanNotificationCodeAcm.ScanComplete:
                            // Releases the wait in BeginScanHotspots.
                            scanCompleteEvent.Set();
                            break;
                        case Wlan.WlanNotificationCodeAcm.ConnectionAttemptFail:
                            {

                                try
                                {
                                    // Set to CommonError first, so any failed attempt is recorded
                                    // even if reading the reason code throws.
                                    lastConnectError = ConnectResult.CommonError;
                                    // The failure's data pointer is read as a 32-bit reason code.
                                    // This one value is mapped to KeyMismatch, and every other
                                    // code stays CommonError.
                                    Wlan.WlanReasonCode reasonCode = (Wlan.WlanReasonCode)Marshal.ReadInt32(notifyData.dataPtr);
                                    if ((int)reasonCode == 0x0002800D)
                                    {
                                        lastConnectError = ConnectResult.KeyMismatch;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Instance.Error(ex.Message);
                                }
                            }
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// 将ｍａｃ地址字节转换为字符串
        /// </summary>
        private static string MacAddrToString(byte[] bytes)
        {
            // BitConverter gives dash-separated hex pairs and the dashes are removed; for example
            // 0A-1B-2C becomes 0A1B2C, the form compared with HostedInfo.Mac.
            string s = BitConverter.ToString(bytes);
            s = s.Replace("-", "");
            s = s.ToUpper();
            return s;
        }

        /// <summary>
        /// 是否ｗｉｆｉ网卡
        /// </summary>
        public static bool IsRealWifiAdapter(NetworkInterface face)
        {
            WlanClient.WlanInterface[] wlanInterfaces = null;
            try
            {
                // Reading Interfaces on a null client throws; it is caught here, so a missing
                // client yields false.
                wlanInterfaces = wlanClient.Interfaces;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Get wlan interfaces failed\n" + ex.Message + ex.StackTrace);
                return false;
            }

            if (null != wlanClient && wlanClient.Interfaces.Length > 0)
            {

                foreach (WlanClient.WlanInterface wlanif in wlanInterfaces)
                {
                    // The adapter Id is parsed as a GUID and compared with each WLAN interface
                    // GUID. A match means the adapter is a physical interface the WLAN service
                    // manages.
                    Guid fGuid = new Guid(face.Id);
                    if (fGuid.Equals(wlanif.InterfaceGuid))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 是否虚拟ｗｉｆｉ网卡
        /// </summary>
        public static bool IsVirtualWifi(NetworkInterface face)
        {
            // Only 802.11 adapters are considered, and an empty HostedInfo.Mac (no hotspot info)
            // never matches.
            if (face.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)
            {
                return false;
            }

            if (HostedInfo.Mac == "")
            {
                return false;
            }

            byte[] bytes = face.GetPhysicalAddress().GetAddressBytes();
            string theMac = MacAddrToString(bytes);
            if (theMac == HostedInfo.Mac)
            {
                //windows系统下虚拟热点不能开启，导致MAC匹配通过，需要特殊处理
                bool real = IsRealWifiAdapter(face);
                if (real)
                {
                    return false;
                }

                return true;
            }
            return false;
        }

        public static string GetConnectedHotspot()
        {
            try
            {
                // Any failure, such as no client, no interface, or no current connection, is
                // caught and returns "".
                return GetStringForSSID(wlanClient.Interfaces[0].CurrentConnection.wlanAssociationAttributes.dot11Ssid);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Keeps every adapter that is up, except loopback ones. Wired, wireless and virtual
        /// adapters are all included.
        /// </summary>
        public static NetworkInterface[] GetConnectedInterface()
        {
            List<NetworkInterface> connected = new List<NetworkInterface>();
            NetworkInterface[] faces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface face in faces)
            {
                if (face.NetworkInterfaceType == NetworkInterfaceType.Loopback) // Loopback 网卡
                {
                    continue;
                }
                if (face.OperationalStatus != OperationalStatus.Up) // 未连接的网卡
                {
                    continue;
                }
                connected.Add(face);
            }
            return connected.ToArray();
        }
    }
}
