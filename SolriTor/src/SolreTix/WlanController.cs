/*
 * Controls the Windows hosted wireless network through native WLAN API calls: it configures and
 * starts the network, stops it, and reads back its status and SSID. Each public operation opens a
 * client handle with OpenHandle, makes its native calls, and closes the handle again in a finally
 * block, so _wlanHandle only holds a handle during one public call. Starting runs a fixed order of
 * steps: init settings, enable, SSID and peer limit, passphrase, then force start. WlanProperty
 * wraps the queried connection settings and decodes the SSID from them.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using SolriTor;

namespace SolreTix{
   public class WlanController
    {
         /// <summary>
         /// One shared instance is created when the type initializes and is returned by Instance().
         /// Calls made on that instance all use the same _wlanHandle field.
         /// </summary>
         protected static WlanController _instance = new WlanController();
        /// <summary>
        /// IntPtr.Zero means no handle is open, and OpenHandle and CloseHandle both use it as their
        /// open or closed flag.
        /// </summary>
        protected IntPtr _wlanHandle = IntPtr.Zero;

        public WlanController() { }
        public static WlanController Instance() {
            return _instance; 
        }

        /// <summary>
        /// If a handle is already open, the method returns true and reuses it. Otherwise it
        /// requests client version 2 and stores the handle, resetting the field to Zero after a
        /// nonzero result or an exception.
        /// </summary>
        protected bool OpenHandle() {
            try {
                if (_wlanHandle != IntPtr.Zero)
                {
                    return true;
                }
                UInt32 pdwNegotiatedVersion = 0;
                
                UInt32 ret = WlanApi.WlanOpenHandle(2, IntPtr.Zero,
                    out pdwNegotiatedVersion, ref _wlanHandle);
                if (ret != 0)
                {
                    Logger.Instance.Error("WlanOpenHandle failed: " + ret + "--");
                    _wlanHandle = IntPtr.Zero;
                    return false;
                }
                return true;
            }catch(Exception e){
                Logger.Instance.Error("WlanOpenHandle error: " + e.Message);
                _wlanHandle = IntPtr.Zero;
                return false;
            }
        }


        /// 关闭Wlan句柄
        protected bool CloseHandle() {
            // With no handle open there is nothing to close, and this counts as success.
            if(_wlanHandle == IntPtr.Zero)
            {
                return true;
            }
            try
            {
                UInt32 ret = WlanApi.WlanCloseHandle(_wlanHandle, IntPtr.Zero);
                if (ret != 0)
                {
                    Logger.Instance.Error("WlanOpenHandle failed: " + ret + "--");
                    return false;
                }
                return true;
            }catch(Exception e)
            {
                Logger.Instance.Error("WlanOpenHandle error: " + e.Message);
                return false;
            }finally{
                // The finally block clears the field even when the close fails or throws, so the
                // next OpenHandle always opens a new handle.
                _wlanHandle = IntPtr.Zero;
            }
        }
       
        /// <summary>
        /// Returns false and logs the reason on failure. The public start method ignores this
        /// result, so setup continues anyway.
        /// </summary>
        protected bool InitSetting() {
            WLAN_HOSTED_NETWORK_REASON failReason;
            UInt32 ret = WlanApi.WlanHostedNetworkInitSettings(_wlanHandle, out failReason, IntPtr.Zero);
            if (ret != 0)
            {
                Logger.Instance.Error("WlanHostedNetworkInitSettings failed: " + ret + "--" + failReason);
                return false;
            }
            return true;
        }

        /// 构造SSID结构体，供WlanHostedNetworkSetProperty调用作为第3个参数
        /// 热点名称
        /// 构造后的SSID结构体
        protected DOT11_SSID getSsid(string ssid) {
            // The bytes come from Encoding.Default, so the encoded length depends on the runtime's
            // default encoding.
            byte[] ssidArray = System.Text.Encoding.Default.GetBytes(ssid);
            // The length is capped at 32. For example, a 40-byte name gets length 32 and only its
            // first 32 bytes are copied.
            int ssidLen = (ssidArray.Length > DOT11_SSID.DOT11_SSID_MAX_LENGTH) ? DOT11_SSID.DOT11_SSID_MAX_LENGTH : ssidArray.Length;
            DOT11_SSID ssidSt = new DOT11_SSID();
            ssidSt.uSSIDLength = (uint )ssidLen;
            // The array is always allocated at the full 32 bytes to match the fixed-size marshaled
            // field, and bytes past uSSIDLength stay zero.
            ssidSt.ucSSID = new byte[DOT11_SSID.DOT11_SSID_MAX_LENGTH];
            Buffer.BlockCopy(ssidArray, 0, ssidSt.ucSSID, 0, ssidLen); //源起始偏移零、目标起始偏移零、复制长度
            return ssidSt;
        }

        /// 启用虚拟AP
        protected bool SetEnabled()
        {
            WLAN_HOSTED_NETWORK_REASON failReason;
            // The enable opcode takes a 4-byte value. Writing 1 passes it as true.
            int length = 4;
            int iValue = 1;
            IntPtr propPtr = Marshal.AllocHGlobal(length); //分配非托管内存
            Marshal.WriteInt32(propPtr, iValue);    //将iValue值写入propPtr指向的非托管内存中
            UInt32 ret = WlanApi.WlanHostedNetworkSetProperty(_wlanHandle,
                WLAN_HOSTED_NETWORK_OPCODE.wlan_hosted_network_opcode_enable, 
                Convert.ToUInt32(length), 
                propPtr, out failReason, IntPtr.Zero);
            // The buffer is freed straight after the call and before ret is checked, so it is
            // released whether the call succeeds or fails.
            Marshal.FreeHGlobal(propPtr);//释放非托管内存
            if (ret != 0)
            {
                Logger.Instance.Error("WlanHostedNetworkInitSettings SetEnabled failed: " + ret + "--" + failReason);
                return false;
            }
            return true;
        }

        /// 设置虚拟网络属性
        /// 虚拟热点名称   ssid
        /// 允许存在多少个客户端
        protected bool SetProperty(string ssid, UInt32 dwMaxPeers)
        {
            WLAN_HOSTED_NETWORK_REASON failReason;
            WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS netSt = new WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS();
            // Sets the maximum number of peers. The public start method passes 100.
            netSt.dwMaxNumberOfPeers = dwMaxPeers;
            netSt.hostedNetworkSSID = getSsid(ssid);    //热点名称
            // The marshaled size is 40 bytes: 4 for uSSIDLength, 32 for ucSSID and 4 for
            // dwMaxNumberOfPeers.
            int length = Marshal.SizeOf(netSt);    //返回netSt相应的非托管内存块大小
            IntPtr propPtr = Marshal.AllocHGlobal(length); //分配非托管内存
            Marshal.StructureToPtr(netSt, propPtr, true); //将netSt结构复制到分配的非托管内存块中
            UInt32 ret = WlanApi.WlanHostedNetworkSetProperty(_wlanHandle,
                WLAN_HOSTED_NETWORK_OPCODE.wlan_hosted_network_opcode_connection_settings, Convert.ToUInt32(length), propPtr, out failReason, IntPtr.Zero);
            Marshal.FreeHGlobal(propPtr);//释放非托管内存
            if (ret != 0)
            {
                Logger.Instance.Error("WlanHostedNetworkInitSettings setting failed: " + ret + "--" + failReason);
                return false;
            }
            return true;
        }

        /// 设置虚拟wifi密码
        /// 虚拟wifi密码
        protected bool SetPin(string pass) {
            WLAN_HOSTED_NETWORK_REASON failReason;
            StringBuilder pin = new StringBuilder(pass);
            // A NUL terminator is appended, and the key length counts one ASCII byte per character
            // including it. For example, "12345678" is passed as length 9.
            pin.Append('\0');
            UInt32 keyLenth = Convert.ToUInt32(Encoding.ASCII.GetByteCount(pin.ToString()));

            // The two true arguments mark the key as a passphrase and ask for it to be stored
            // persistently.
            UInt32 ret = WlanApi.WlanHostedNetworkSetSecondaryKey(_wlanHandle, keyLenth,
                Convert.ToString(pin), true,
                 true, out failReason, IntPtr.Zero);
            if (ret != 0)
            {
                Logger.Instance.Error("WlanHostedNetworkSetSecondaryKey failed: " + ret + "--" + failReason);
                return false;
            }
            return true;
        }

        /// 启动虚拟wifi
        /// @return: 0或WLAN_HOSTED_NETWORK_REASON
        protected int StartHostedNetwork() {
            WLAN_HOSTED_NETWORK_REASON failReason;
            // On failure the method returns the reason's ordinal, and on success it returns 0. For
            // example, elevation_required comes back as 5.
            UInt32 ret = WlanApi.WlanHostedNetworkForceStart(_wlanHandle, out failReason, IntPtr.Zero);
            if (ret != 0)
            {
                Logger.Instance.Error("WlanHostedNetworkForceStart failed: " + ret + "--" + failReason);
                return Convert.ToInt32(failReason);
            }
            Logger.Instance.Info("SolreTix StartHostedNetwork() SUCCESSED");
            return 0;
        }
        
        
        /// 关闭虚拟WIFI
        public bool StopHostedNetwork()  
        {
            Logger.Instance.Info("SolreTix StopHostedNetwork");
            try {
            // The handle opened here is closed in the finally block, even after an early return.
            if (!OpenHandle()) {
                return false;
            }
           
            //关闭虚拟wifi
            WLAN_HOSTED_NETWORK_REASON failReason;
            UInt32 ret = WlanApi.WlanHostedNetworkForceStop(
                this._wlanHandle,out failReason, IntPtr.Zero);
            if (ret != 0)
            {
                Logger.Instance.Error("WlanHostedNetworkForceStop failed: " + ret + "--" + failReason);
                return false;
            }
            Logger.Instance.Info("SolreTix StopHostedNetwork SUCCESSED");
            return true;
			}catch(Exception e){
                Logger.Instance.Error("StopHostedNetwork() failed: " + e.Message);
				return false;
			}finally{
                CloseHandle();
			}
        }
        /// 设置虚拟wifi 属性并且启动虚拟无线
        /// 虚拟无线 SSID
        /// 虚拟无限  SSID密码
        public int StartHostedNetwork(string ssid, string pass)
        {
            // Returns -1 when the handle cannot be opened, when a setup step fails, or when an
            // exception is thrown. Otherwise it returns the result of the parameterless overload,
            // which is 0 or a reason ordinal.
            Logger.Instance.Info("SolreTix StartHostedNetwork:" + ssid);

            try {
                //1 获取操作句柄
                if (!OpenHandle()) {
                    return -1;
                }

                //2 设置wifi的SSID和密码
                InitSetting();
                if (!SetEnabled()) {
                    return -1;
                }
                // Allows up to 100 client peers.
                if (!SetProperty(ssid, 100)) {
                    return -1;
                }
                if (!SetPin(pass)) {
                    return -1;
                }
                return StartHostedNetwork();
            }catch(Exception e) {
                Logger.Instance.Error("StartHostedNetwork(string ssid, string pass) failed: " + e.Message);
                return -1;
            } finally {
                CloseHandle();
            }
        }

        /// 查询虚拟WIFI的状态
        /// Status
        public WlanStatus QueryStatus() {
            Logger.Instance.Info("SolreTix QueryStatus");
            // A default-valued status is wrapped and returned when the handle cannot be opened or
            // the query throws.
            WLAN_HOSTED_NETWORK_STATUS status = new WLAN_HOSTED_NETWORK_STATUS();
            try
            {
                if (!OpenHandle())
                {
                    return new WlanStatus(status);
                }
                IntPtr statusRef = IntPtr.Zero;
                UInt32 ret = WlanApi.WlanHostedNetworkQueryStatus(_wlanHandle, out statusRef, IntPtr.Zero);

                // The pointer is read before ret is checked, so a failed query reaches
                // PtrToStructure with whatever statusRef holds, and the catch block handles the
                // result.
                status = (WLAN_HOSTED_NETWORK_STATUS)Marshal.PtrToStructure(
                    statusRef, typeof(WLAN_HOSTED_NETWORK_STATUS));
                // Memory allocated by the WLAN API is released with WlanFreeMemory once the status
                // has been copied into the managed struct.
                WlanApi.WlanFreeMemory(statusRef);

                if (ret != 0)
                {
                    Logger.Instance.Error("WlanHostedNetworkQueryStatus failed: " + ret);
                }
            }
            catch(Exception e) {
                Logger.Instance.Error("WlanHostedNetworkQueryStatus error: " + e.Message);
            }
            finally
            {
                CloseHandle();
            }
            Logger.Instance.Info("SolreTix QueryStatus SUCCESSED");
            return new WlanStatus(status);
        }
            
        /// <summary>
        /// Follows the same pattern as QueryStatus, using the connection settings opcode. The
        /// returned data size and value type are not used, and on any failure a default-valued
        /// settings struct is wrapped.
        /// </summary>
        public WlanProperty QueryProperty() {
            WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS settings = new WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS();
            try
            {
                if (!OpenHandle())
                {
                    return new WlanProperty(settings);
                }
                UInt32 dataSize = 0;
                IntPtr settingsRef = IntPtr.Zero;
                WLAN_OPCODE_VALUE_TYPE vtype;
                UInt32 ret = WlanApi.WlanHostedNetworkQueryProperty(_wlanHandle,
                    WLAN_HOSTED_NETWORK_OPCODE.wlan_hosted_network_opcode_connection_settings, 
                    out dataSize, out settingsRef, out vtype, IntPtr.Zero);

                settings = (WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS)Marshal.PtrToStructure(
                    settingsRef, typeof(WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS));
                WlanApi.WlanFreeMemory(settingsRef);

                if (ret != 0)
                {
                    Console.WriteLine("WlanHostedNetworkForceStart failed: " + ret + "--");
                }
            }
            catch(Exception e) {
                Logger.Instance.Error("WlanHostedNetworkQueryStatus failed: " + e.Message);
            }
            finally
            {
                CloseHandle();
            }
            return new WlanProperty(settings);    
        }

    }

    public class WlanProperty
    {
        private WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS _settings;
        public WlanProperty(WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS settings) {
            this._settings = settings;
        }

        public string SSID { 
            get {
                // ucSSID is null when the settings were never filled in, for example when the
                // query could not run, and in that case an empty string is returned.
                if (_settings.hostedNetworkSSID.ucSSID == null) {
                    return "";
                }
                // All 32 bytes are decoded, not just uSSIDLength, and NUL characters are trimmed
                // from both ends. For example, "Home" followed by 28 zero bytes gives "Home".
                return Encoding.Default.GetString(_settings.hostedNetworkSSID.ucSSID).Trim(new char[] { '\0' });
            }
        }
    }
}
