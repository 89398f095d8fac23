/*
 * Wraps the Windows sharing manager COM object from NETCONLib to list shareable adapters and turn
 * Internet Connection Sharing on or off for them. GetAvailableAdapters joins each COM connection
 * with its properties, its sharing configuration and the matching .NET NetworkInterface into a
 * NetworkAdapter, which the enable and disable methods then take. Enabling one adapter calls the
 * COM configuration first and, if that throws, falls back to RalteroDll.OpenICSNative; disabling
 * uses only the COM configuration. The instance is created lazily and dropped by Close, so the
 * next Instance access builds a new COM object.
 */
using System;
using NETCONLib;
using System.Net.NetworkInformation;
using System.Collections.Generic;

namespace SolriTor
{
    //负责网络连接管理的简单业务功能实现
    class IcsManager
    {        
        /// <summary>
        /// NETCONLib COM+ Object
        /// </summary>
        private NetSharingManagerClass m_Nsm = null;

        /// <summary>
        /// If the constructor throws, Instance logs the error and returns null, and the next access
        /// tries again.
        /// </summary>
        static IcsManager manager = null;
        //单实例 静态函数 返回实例化单实例
        public static IcsManager Instance
        {
            get
            {
                if (manager == null)
                {
                    try
                    {
                        manager = new IcsManager();
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error("IcsManager Instance: " + ex.ToString());
                    }
                }
                return manager;
            }
        }
        //单实例 新实例关闭直接释放资源 静态内存资源放到下次实例化时候释放
        public void Close()
        {
            manager = null;
        }
        //创建单实例：构造函数
        protected IcsManager()
        {
            if (null == m_Nsm)
            {
                m_Nsm = new NetSharingManagerClass();                
            }
        }

        //副本：指定网络连接的属性INetConnectionProps
        private INetConnectionProps GetConnectionProps(INetConnection iNetConn)
        {
            // Returns null for a null connection or a COM error; GetAvailableAdapters then skips
            // that connection.
            if (null == iNetConn)
            {
                return null;
            }

            try
            {
                return m_Nsm.get_NetConnectionProps(iNetConn);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e.ToString());
                return null;
            }
        }
        //副本：指定网络连接的ICS属性INetSharingConfiguration
        private INetSharingConfiguration GetConnectionSharingConfiguration(INetConnection iNetConn)
        {
            if (null == iNetConn)
            {
                return null;
            }
            try
            {
                return m_Nsm.get_INetSharingConfigurationForINetConnection(iNetConn);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e.ToString());
                return null;
            }
        }

        //副本：指定网络连接的设备实例GUID属性
        private NetworkInterface GetNetworkInterface(NetworkInterface[] nwInterfaces, System.Guid tGuid)
        {
            foreach (NetworkInterface ni in nwInterfaces)
            {
                // An id that is no GUID string (as off Windows) matches nothing. On no match, null
                // is returned and the adapter is kept with a null nwInterface.
                Guid id = GuidWrapper.Parse(ni.Id);
                if (tGuid.Equals(id))
                {
                    return ni;
                }
            }

            return null;
        }
        //副本：当前枚举所有可分享的网络连接
        private List<INetConnection> EnumEveryConnection()
        {
            List<INetConnection> list = new List<INetConnection>();
            INetSharingEveryConnectionCollection ipcCollection = null;
            try
            {
                // A failure partway through keeps the connections already collected, so the list
                // may be partial or empty but is never null.
                ipcCollection = m_Nsm.EnumEveryConnection;
                foreach (INetConnection eachConn in ipcCollection)
                {
                    list.Add(eachConn);
                }
            }
            catch (Exception comEx)
            {
                Logger.Instance.Error(comEx.ToString());
            }
            list.TrimExcess();
            return list;
        }
        //副本：当前系统所有可分享的网络连接
        public List<NetworkAdapter> GetAvailableAdapters()
        {
            List<INetConnection> connList = this.EnumEveryConnection();
            List<NetworkAdapter> adapterList = new List<NetworkAdapter>();

            //HOT SPOT ADAPTERS
            NetworkInterface[] nworkInterfaces = new NetworkInterface[0];            
            // If interface enumeration fails, the empty array leaves every adapter's nwInterface
            // null, but the adapters are still returned.
            try
            {
                nworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (Exception  ex )
            {
                Logger.Instance.Error("GetAvailableAdapters(): " + ex.ToString());                
            }

            foreach (INetConnection cp in connList)
            {
                NetworkAdapter ncProp = new NetworkAdapter();
                ncProp.iConn = cp;
                ncProp.iProps = GetConnectionProps(cp);
                // A connection is skipped when its properties or sharing configuration cannot be
                // read, or when its media type is NCM_NONE. The others are kept, even without a
                // matching interface.
                if (null == ncProp.iProps)
                {
                    Logger.Instance.Error("get iProps failed");
                    continue;
                }
                if (ncProp.iProps.MediaType == tagNETCON_MEDIATYPE.NCM_NONE)
                {
                    continue;
                }
                ncProp.iConfig = GetConnectionSharingConfiguration(cp);
                if (null == ncProp.iConfig)
                {
                    Logger.Instance.Error("get iConfig failed");
                    continue;
                }

                ncProp.nwInterface = GetNetworkInterface(nworkInterfaces, new Guid(ncProp.iProps.Guid));
                adapterList.Add(ncProp);
            }
            adapterList.TrimExcess();
            return adapterList;
        }

        private bool OpenICSNative(NetworkAdapter ncProp, tagSHARINGCONNECTIONTYPE csType)
        {
            bool bEnable = false;

            string externalName = "";
            string internalName = "";

            // The native call takes an external name and an internal name. Only the slot chosen by
            // csType is filled, and the other stays empty.
            if (csType == tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC)
            {
                externalName = ncProp.iProps.Name;
            }
            else 
            {
                internalName = ncProp.iProps.Name;
            }
            Logger.Instance.Info("OpenICSNative: [PUBLIC--" + externalName + "] [PRIVATE--" + internalName + "]");
            try
            {
                int nRes = RalteroDll.OpenICSNative.Invoke(externalName, internalName);
                // Success is judged first by the COM flag after the call. Only if sharing still
                // reads as off does the native return code decide, and the expected code differs
                // between public and private.
                if (ncProp.iConfig.SharingEnabled)
                {
                    bEnable = true;
                }
                else
                {
                    if (csType == tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC)
                    {
                        bEnable = (nRes == (int)RalteroDll.IcsState.SHARING_IS_ON);
                    }
                    else if (csType == tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PRIVATE)
                    {
                        bEnable = (nRes == (int)RalteroDll.IcsState.SHARING_SET_ON);
                    }
                }
            }
            catch (Exception ex)
            {
                bEnable = false;
                Logger.Instance.Error(ex.ToString());
            }
            return bEnable;
        }

        //开启指定连接分享私有/公用的FLAG判断
        private bool EnableSharing(NetworkAdapter ncProp, tagSHARINGCONNECTIONTYPE csType)
        {
            // With nMaxRetry at 1 the loop body runs once. Either the COM EnableSharing call
            // succeeds, or, after its exception and a 3 s wait, a single native attempt gives the
            // return value.
            int nMaxRetry = 1;
            bool bRes = false;
            Logger.Instance.Info("ENABLE SHARING: " + ncProp.iProps.Name + " -- " + csType);

            while (nMaxRetry-- > 0)
            {
                try
                {
                    ncProp.iConfig.EnableSharing(csType);
                    bRes = true;
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("EnableSharing Error: " + ex.ToString());
                    System.Threading.Thread.Sleep(3000);
                    if (OpenICSNative(ncProp, csType))
                    {
                        bRes = true;
                        break;
                    }

                    continue;
                }

                break;
            }
            Logger.Instance.Info("ENABLE SHARING ====> DONE");
            return bRes;
        }

        //开启指定连接分享私有/公用的FLAG判断
        public bool EnableSharing(NetworkAdapter ncPub, NetworkAdapter ncPri)
        {
            // A single native attempt shares both adapters in one call. Only a return code of 0
            // counts as success, and an exception waits 1 s and returns false. The SharingEnabled
            // flags are only logged.
            int nMaxRetry = 1;
            bool bRes = false;
            int nRes = 0;
            
            string externalName = ncPub.iProps.Name;
            string internalName = ncPri.iProps.Name;
            Logger.Instance.Info("ENABLE PUBLIC SHARING: " + externalName);
            Logger.Instance.Info("ENABLE PRIVATE SHARING: " + internalName);
            while (nMaxRetry-- > 0)
            {
                try
                {
                    nRes = RalteroDll.OpenICSNative.Invoke(externalName, internalName);
                    if (nRes == 0)
                    {
                        bRes = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex.ToString());
                    System.Threading.Thread.Sleep(1000);
                    bRes = false;
                }
            }

            Logger.Instance.Info(externalName + " enable result: " + ncPub.iConfig.SharingEnabled);
            Logger.Instance.Info(internalName + " enable result: " + ncPri.iConfig.SharingEnabled);

            Logger.Instance.Info("ENABLE ALL SHARING ====> DONE");
            return bRes; 
        }

        public bool EnablePublicSharing(NetworkAdapter ncProp)
        {
            if (ncProp == null || ncProp.iConfig == null)
            {
                return false;
            }
            // The call is skipped when the adapter already shares as public; sharing of another
            // type is enabled again as public.
            if (ncProp.iConfig.SharingEnabled && ncProp.iConfig.SharingConnectionType == tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC)
            {
                return true;
            }
            return EnableSharing(ncProp, tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC);
        }

        public bool EnablePrivateSharing(NetworkAdapter ncProp)
        {
            if (ncProp == null || ncProp.iConfig == null)
            {
                return false;
            }
            // Any enabled sharing counts as done here, whatever its type; IsNeedRepair checks the
            // type separately.
            if (ncProp.iConfig.SharingEnabled)
            {
                return true;
            }
            return EnableSharing(ncProp, tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PRIVATE);
        }

        //禁用指定连接共享
        private bool _DisableSharing(NetworkAdapter ncProp)
        {
            if (ncProp == null || null == ncProp.iConfig)
            {
                return false;
            }
            // One COM DisableSharing attempt. An exception is logged and, after a 1 s wait,
            // reported as false.
            int nMaxRetry = 1;
            bool bRes = false;
            Logger.Instance.Info("DISABLE SHARING: " + ncProp.iProps.Name);
            while (nMaxRetry-- > 0)
            {
                try
                {
                    ncProp.iConfig.DisableSharing();
                    bRes = true;
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex.ToString());
                    bRes = false;
                    System.Threading.Thread.Sleep(1000);
                    continue;
                }
                break;
            }

            Logger.Instance.Info("DISABLE SHARING ====> DONE");
            return bRes; 
        }

        public bool DisableSharing(NetworkAdapter ncProp)
        {
            if (ncProp == null || ncProp.iConfig == null)
            {
                return false;
            }
            // An adapter that is already disabled reports success without a COM call.
            if (!ncProp.iConfig.SharingEnabled)
            {
                return true;
            }
            return this._DisableSharing(ncProp);
        }
        /// <summary>
        /// Calls _DisableSharing on every listed adapter, even those already off; DisableAllSharing
        /// below skips those through DisableSharing. Results of each call are not collected.
        /// </summary>
        public void DisableAllSharingPowered()
        {
            List<NetworkAdapter> adapterList = this.GetAvailableAdapters();
            if (null == adapterList)
            {
                Logger.Instance.Warn("Adapter List is null");
                return;
            }
            foreach (NetworkAdapter ncProp in adapterList)
            {
                this._DisableSharing(ncProp);
            }
        }
        
        public void DisableAllSharing()
        {
            List<NetworkAdapter> adapterList = this.GetAvailableAdapters();
            if (null == adapterList)
            {
                Logger.Instance.Warn("Adapter List is null");
                return;
            }
            foreach (NetworkAdapter ncProp in adapterList)
            {
                DisableSharing(ncProp);
            }

        }
    }
}
