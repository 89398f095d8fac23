using System;
using System.Runtime.InteropServices;
using System.Text;
using SolriTor;

namespace SolreTix{
   /// <summary>
   /// Wraps the Native Wi-Fi hosted network calls. Every public operation opens the handle, does
   /// its work and closes the handle in a finally block, so no handle outlives a single call.
   /// </summary>
   public class WlanController
    {
         /// <summary>
         /// Shared instance returned by Instance(); the public constructor still allows other
         /// instances, each with its own handle.
         /// </summary>
         protected static WlanController _instance = new WlanController();
        protected IntPtr _wlanHandle = IntPtr.Zero;

        public WlanController() { }
        public static WlanController Instance() {
            return _instance; 
        }

        /// <summary>
        /// Reuses an open handle if there is one. On any failure the handle is reset to zero, so
        /// callers only need to check the return value.
        /// </summary>
        protected bool OpenHandle() {
            try {
                if (_wlanHandle != IntPtr.Zero)
                {
                    return true;
                }
                UInt32 pdwNegotiatedVersion = 0;
                
                // The first argument is the requested client API version, 2. The negotiated
                // version is not checked afterwards.
                UInt32 r = WlanApi.WlanOpenHandle(Convert.ToUInt32(2), IntPtr.Zero,
                    out pdwNegotiatedVersion, ref _wlanHandle);
                if (r != 0)
                {
                    Logger.Instance.Error("WlanOpenHandle failed: " + r + "--");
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
            // Closing is idempotent: a zero handle counts as already closed.
            if(_wlanHandle == IntPtr.Zero)
            {
                return true;
            }
            try
            {
                UInt32 r = WlanApi.WlanCloseHandle(_wlanHandle, IntPtr.Zero);
                if (r != 0)
                {
                    Logger.Instance.Error("WlanOpenHandle failed: " + r + "--");
                    return false;
                }
                return true;
            }catch(Exception e)
            {
                Logger.Instance.Error("WlanOpenHandle error: " + e.Message);
                return false;
            }finally{
                // The handle is cleared even when the close call fails or throws, so the next
                // OpenHandle always makes a fresh one.
                _wlanHandle = IntPtr.Zero;
            }
        }
       
        protected bool InitSetting() {
            WLAN_HOSTED_NETWORK_REASON failReason;
            UInt32 r = WlanApi.WlanHostedNetworkInitSettings(_wlanHandle, out failReason, IntPtr.Zero);
            if (r != 0)
            {
                Logger.Instance.Error("WlanHostedNetworkInitSettings failed: " + r + "--" + failReason);
                return false;
            }
            return true;
        }

        /// 构造SSID结构体，供WlanHostedNetworkSetProperty调用作为第3个参数
        /// 热点名称
        /// 构造后的SSID结构体
        protected DOT11_SSID getSsid(string ssid) {
            // Encodes with the system default code page, so the byte count can differ from the
            // character count for non-ASCII names. Anything past 32 bytes is cut off.
            byte[] ssidArray = System.Text.Encoding.Default.GetBytes(ssid);
            int keyLen = (ssidArray.Length > 32) ? 32 : ssidArray.Length;
            DOT11_SSID ssidSt = new DOT11_SSID();
            ssidSt.uSSIDLength = (uint )keyLen;
            // The array must be exactly 32 bytes to match the ByValArray SizeConst on DOT11_SSID;
            // a shorter array would fail to marshal.
            ssidSt.ucSSID = new byte[32];
            Buffer.BlockCopy(ssidArray, 0, ssidSt.ucSSID, 0, keyLen); //源起始偏移零、目标起始偏移零、复制长度
            return ssidSt;
        }

        /// 启用虚拟AP
        protected bool SetEnabled()
        {
            WLAN_HOSTED_NETWORK_REASON failReason;
            // The enable property is a 4-byte value, and 1 means enabled.
            int length = 4;
            int iValue = 1;
            IntPtr propPtr = Marshal.AllocHGlobal(length); //分配非托管内存
            Marshal.WriteInt32(propPtr, iValue);    //将iValue值写入propPtr指向的非托管内存中
            UInt32 r = WlanApi.WlanHostedNetworkSetProperty(_wlanHandle,
                WLAN_HOSTED_NETWORK_OPCODE.wlan_hosted_network_opcode_enable, 
                Convert.ToUInt32(length), 
                propPtr, out failReason, IntPtr.Zero);
            // The buffer is freed before the result is checked, so it is released on both the
            // success and the failure path.
            Marshal.FreeHGlobal(propPtr);//释放非托管内存
            if (r != 0)
            {
                Logger.Instance.Error("WlanHostedNetworkInitSettings SetEnabled failed: " + r + "--" + failReason);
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
            netSt.dwMaxNumberOfPeers = dwMaxPeers;
            netSt.hostedNetworkSSID = getSsid(ssid);    //热点名称
            // Marshal.SizeOf covers the full 32-byte SSID array plus both uint fields, whatever
            // the real SSID length is.
            int length = Marshal.SizeOf(netSt);    //返回netSt相应的非托管内存块大小
            IntPtr proper = Marshal.AllocHGlobal(length); //分配非托管内存
            // fDeleteOld is true while the block is fresh from AllocHGlobal.
            Marshal.StructureToPtr(netSt, proper, true); //将netSt结构复制到分配的非托管内存块中
            UInt32 r = WlanApi.WlanHostedNetworkSetProperty(_wlanHandle,
                WLAN_HOSTED_NETWORK_OPCODE.wlan_hosted_network_opcode_connection_settings, Convert.ToUInt32(length), proper, out failReason, IntPtr.Zero);
            Marshal.FreeHGlobal(proper);//释放非托管内存
            if (r != 0)
            {
                Logger.Instance.Error("WlanHostedNetworkInitSettings setting failed: " + r + "--" + failReason);
                return false;
            }
            return true;
        }

        /// 设置虚拟wifi密码
        /// 虚拟wifi密码
        protected bool SetPin(string pass) {
            WLAN_HOSTED_NETWORK_REASON failReason;
            StringBuilder pinPtr = new StringBuilder(pass);
            // The terminating NUL is added by hand so that the length passed below includes it.
            // For example, "12345678" gives a key length of 9.
            pinPtr.Append('\0');
            UInt32 keyLenth = Convert.ToUInt32(Encoding.ASCII.GetByteCount(pinPtr.ToString()));

            // The two true arguments make this a passphrase and make it persistent.
            UInt32 r = WlanApi.WlanHostedNetworkSetSecondaryKey(_wlanHandle, keyLenth,
                Convert.ToString(pinPtr), true,
                 true, out failReason, IntPtr.Zero);
            if (r != 0)
            {
                Logger.Instance.Error("WlanHostedNetworkSetSecondaryKey failed: " + r + "--" + failReason);
                return false;
            }
            return true;
        }

        /// 启动虚拟wifi
        /// @return: 0或WLAN_HOSTED_NETWORK_REASON
        protected int StartHostedNetwork() {
            WLAN_HOSTED_NETWORK_REASON failReason;
            UInt32 r = WlanApi.WlanHostedNetworkForceStart(_wlanHandle, out failReason, IntPtr.Zero);
            if (r != 0)
            {
                Logger.Instance.Error("WlanHostedNetworkForceStart failed: " + r + "--" + failReason);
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
            if (!OpenHandle()) {
                return false;
            }
           
            //关闭虚拟wifi
            WLAN_HOSTED_NETWORK_REASON failReason;
            UInt32 r = WlanApi.WlanHostedNetworkForceStop(
                this._wlanHandle,out failReason, IntPtr.Zero);
            if (r != 0)
            {
                Logger.Instance.Error("WlanHostedNetworkForceStop failed: " + r + "--" + failReason);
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
                // The client limit is fixed at 100 peers.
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
            // On any failure the status returned is this zero-initialised default.
            WLAN_HOSTED_NETWORK_STATUS status = new WLAN_HOSTED_NETWORK_STATUS();
            try
            {
                if (!OpenHandle())
                {
                    return new WlanStatus(status);
                }
                IntPtr statusRef = IntPtr.Zero;
                UInt32 r = WlanApi.WlanHostedNetworkQueryStatus(_wlanHandle, out statusRef, IntPtr.Zero);

                // The pointer is read before r is checked, so a failed query reaches
                // PtrToStructure with whatever statusRef holds, and the catch block handles the
                // result.
                status = (WLAN_HOSTED_NETWORK_STATUS)Marshal.PtrToStructure(
                    statusRef, typeof(WLAN_HOSTED_NETWORK_STATUS));
                WlanApi.WlanFreeMemory(statusRef);

                if (r != 0)
                {
                    Logger.Instance.Error("WlanHostedNetworkQueryStatus failed: " + r);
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
            // A success message is logged even when the query failed or threw.
            return new WlanStatus(status);
        }
            
        public WlanProperty QueryProperty() {
            WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS status = new WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS();
            try
            {
                if (!OpenHandle())
                {
                    return new WlanProperty(status);
                }
                UInt32 ispPtr = 0;
                IntPtr statusRef = IntPtr.Zero;
                WLAN_OPCODE_VALUE_TYPE vtype;
                UInt32 r = WlanApi.WlanHostedNetworkQueryProperty(_wlanHandle,
                    WLAN_HOSTED_NETWORK_OPCODE.wlan_hosted_network_opcode_connection_settings, 
                    out ispPtr, out statusRef, out vtype, IntPtr.Zero);

                // Same order as QueryStatus: the structure is read before the return code is
                // checked.
                status = (WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS)Marshal.PtrToStructure(
                    statusRef, typeof(WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS));
                WlanApi.WlanFreeMemory(statusRef);

                if (r != 0)
                {
                    Console.WriteLine("WlanHostedNetworkForceStart failed: " + r + "--");
                }
            }
            catch(Exception e) {
                Logger.Instance.Error("WlanHostedNetworkQueryStatus failed: " + e.Message);
            }
            finally
            {
                CloseHandle();
            }
            return new WlanProperty(status);    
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
                // A default-constructed settings struct has a null array, so this returns an empty
                // name.
                if (_settings.hostedNetworkSSID.ucSSID == null) {
                    return "";
                }
                // The fixed 32-byte buffer is decoded whole; trailing NULs are trimmed instead of
                // using uSSIDLength.
                return Encoding.Default.GetString(_settings.hostedNetworkSSID.ucSSID).Trim(new char[] { '\0' });
            }
        }
    }
}
