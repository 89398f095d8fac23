/*
 * Wraps one IP-enabled Win32_NetworkAdapterConfiguration instance, found by adapter GUID, and
 * changes its addressing through WMI methods. Create is the only way to get an instance, and it
 * returns null when no enabled match exists. Each setter fills the method's parameter object,
 * invokes it on the held instance and treats returnValue 0 as success. Any other code, or an
 * exception, is logged and returns false. SetStaticIP runs the address step before the gateway
 * step, so a failed address leaves the gateway untouched.
 */
using System;
using System.Management;

namespace SolriTor
{
    class IpManager
    {
        ManagementObject _mo;
        IpManager(ManagementObject mo)
        {
            _mo = mo;
        }
        /// <summary>
        /// The string is parsed leniently, so a null or malformed id becomes Guid.Empty before the
        /// search. Callers must check for a null result.
        /// </summary>
        public static IpManager Create(String guid)
        {
            Guid id = GuidWrapper.Parse(guid);
            ManagementObject mo = SearchEnabled(id);
            if (mo != null)
                return new IpManager(mo);

            return null;
        }

        /// <summary>
        /// Stops at the first configuration whose SettingID equals the guid. It returns that
        /// configuration if IPEnabled is true, and otherwise null without looking further. It also
        /// returns null when nothing matches or WMI throws.
        /// </summary>
        protected static ManagementObject SearchEnabled(Guid guid)
        {

            ManagementObject enabledMo = null;
            try
            {

                ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection ManageObjs = mc.GetInstances();
                foreach (ManagementObject mo in ManageObjs)
                {
                    String settingId = (String)mo["SettingID"];
                    if (guid.Equals(GuidWrapper.Parse(settingId)))
                    {
                        if ((Boolean)mo["IPEnabled"])
                            return mo;
                        else
                            return null;
                    }
                }
            }
            catch (Exception e)
            {

                Logger.Instance.Error("Search Win32_NetworkAdapterConfiguration error: " + e.Message);
            }
            return enabledMo;
        }

        protected bool SetStaticIp(String ipAddress, String subnetMask)
        {
            if (String.IsNullOrEmpty(ipAddress) || String.IsNullOrEmpty(subnetMask))
            {
                return false;
            }
            try
            {
                //WIN32服务器类中的EnableStatic()可以对用户指定的网卡设置IP地址和子网掩码
                ManagementBaseObject setIP;
                ManagementBaseObject newIP = _mo.GetMethodParameters("EnableStatic");
                // EnableStatic takes arrays of addresses and masks, so one address with one mask
                // is passed as single-element arrays.
                newIP["IPAddress"] = new String[] { ipAddress };

                newIP["SubnetMask"] = new String[] { subnetMask };

                setIP = _mo.InvokeMethod("EnableStatic", newIP, null);
                uint errorCode = (uint)setIP["returnValue"];
                if (errorCode == 0)
                {
                    return true;
                }
                else
                {
                    Logger.Instance.Error("SetStaticIp error: " + errorCode);
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("SetStaticIp ManagementObject error: " + e.Message);
                return false;
            }
        }

        public Boolean SetGateway(String gateway)
        {
            if (String.IsNullOrEmpty(gateway))
            {
                return false;
            }
            try
            {
                ManagementBaseObject setGateway;
                ManagementBaseObject newGateway = _mo.GetMethodParameters("SetGateways");
                newGateway["DefaultIPGateway"] = new String[] { gateway };

                // The metric array pairs with the gateway array by position, so the single gateway
                // gets cost 1.
                newGateway["GatewayCostMetric"] = new int[] { 1 };

                setGateway = _mo.InvokeMethod("SetGateways", newGateway, null);
                uint errorCode = (uint)setGateway["returnValue"];
                if (errorCode == 0)
                {
                    return true;
                }
                else
                {
                    Logger.Instance.Error("SetGateway error: " + errorCode);
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("SetStaticIp ManagementObject error: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Example: SetStaticIP(ip) uses the default mask and no gateway, so only EnableStatic
        /// runs. With a gateway, the result is that of SetGateway, which runs only after the
        /// address step succeeded.
        /// </summary>
        public Boolean SetStaticIP(String ipAddress, String subnetMask = "255.255.255.0", String gateway = null)
        {
            //Use the new address and subnet mask
            try
            {
                if (!SetStaticIp(ipAddress, subnetMask))
                {
                    return false;
                }
                if (gateway != null)
                {
                    return SetGateway(gateway);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("SetIP error: " + e.Message);
                return false;
            }
        }

        public Boolean SetDns(String dnsServers)
        {
            try
            {
                ManagementBaseObject setDNS;
                ManagementBaseObject newDNS = _mo.GetMethodParameters("SetDNSServerSearchOrder");
                // The list is split on commas only, with no trimming, so "a, b" yields "a" and "
                // b". A null argument throws here and the method returns false.
                newDNS["DNSServerSearchOrder"] = dnsServers.Split(',');
                setDNS = _mo.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);
                uint errorCode = (uint)setDNS["returnValue"];
                if (errorCode == 0)
                {
                    return true;
                }
                else
                {
                    Logger.Instance.Error("SetDns error: " + errorCode);
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("SetDns error: " + e.Message);
                return false;
            }

        }

        public Boolean SetDhcp()
        {

            uint ret = 0;
            try
            {
                // Uses the overload that takes an argument array instead of a parameter object,
                // and casts its return straight to the uint status code.
                ret = (uint)_mo.InvokeMethod("EnableDHCP", null);
                if (ret == 0)
                {
                    return true;
                }
                else
                {
                    Logger.Instance.Error("EnableDHCP error: " + ret);
                    return false;
                }
            }
            catch (Exception e)
            {

                Logger.Instance.Error("SetDns error : " + e.Message);
                return false;
            }

        }
    }
}
