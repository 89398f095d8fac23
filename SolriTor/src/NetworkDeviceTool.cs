/*
 * Finds Win32_NetworkAdapter instances through WMI using pluggable match functions, then enables
 * or disables them by running a devcon executable against their PNP device id. The devcon build is
 * chosen from the processor address width and is expected in the running executable's folder.
 * After each devcon call the code waits one second, looks the device up again by PNP id and judges
 * success from its ConfigManagerErrorCode. Public entry points cover one adapter by GUID, the
 * virtual wifi adapter recognised by its PNP id, disabled physical adapters, and the wireless
 * interfaces listed by WlanClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Management;
using NativeWifi;
using System.Threading;

namespace SolriTor
{
    public class NetworkDeviceTool
    {
        /// <summary>
        /// Returns the AddressWidth of the last processor WMI lists, as text, or an empty string
        /// when the query throws.
        /// </summary>
        private static string Distinguish64or32System()
        {
            try
            {
                string addressWidth_val = string.Empty;
                ConnectionOptions options = new ConnectionOptions();
                ManagementScope scope = new ManagementScope("\\\\localhost", options);

                ObjectQuery oquery = new ObjectQuery("select AddressWidth from Win32_Processor");

                ManagementObjectSearcher mos = new ManagementObjectSearcher(scope, oquery);

                ManagementObjectCollection moc = mos.Get();

                foreach (ManagementObject mo in moc)
                {
                    addressWidth_val = mo["AddressWidth"].ToString();

                }
                return addressWidth_val;

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return string.Empty;
            }

        }

        static bool RunDevcon(string arg, out string output)
        {
            output = "";
            int result = 0;
            string devconName = "devcon_win7_x64_r.exe";//默认为64位
            {
                string value = Distinguish64or32System();
                // Only an exact "32" switches to the x86 build. An empty or any other width keeps
                // the x64 default.
                if (value == "32")
                {
                    devconName = "devcon_win7_x86_r.exe";
                }
            }
            // Strips the file name from the process path but keeps the trailing backslash, so
            // devcon is looked up in the executable's own folder.
            String path = Process.GetCurrentProcess().MainModule.FileName;
            int index = path.LastIndexOf("\\");
            path = path.Substring(0, index + 1);
            path += devconName;
            Logger.Instance.Debug("run cmd " + path + " " + arg);
            result = ScriptTool.RunExe(path, arg, out output);

            return result == 0;//result=0说明命令正常运行了
        }

       

        /// <summary>
        /// Match functions receive each adapter plus the single argument given to the lookup. That
        /// argument may be null when the matcher ignores it.
        /// </summary>
        delegate bool MatchDelegate(ManagementObject o, object x);



        /// <summary>
        /// Returns the first adapter in enumeration order that matches, or null when none does or
        /// the enumeration throws.
        /// </summary>
        static ManagementObject GetDeviceManagementObject(MatchDelegate match, object x)
        {
            try
            {
                ManagementClass mc = new ManagementClass("Win32_NetworkAdapter");
                ManagementObjectCollection ManageObjs = mc.GetInstances();
                foreach (ManagementObject mo in ManageObjs)
                {
                    if (match(mo, x))
                        return mo;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("GetDeviceManagementObject(MatchDelegate,object): " + e.ToString());
            }
            return null;
        }

        static List<ManagementObject> GetDeviceManagementObjects(MatchDelegate match, object x)
        {
            List<ManagementObject> mos = new List<ManagementObject>();
            try
            {
                ManagementClass mc = new ManagementClass("Win32_NetworkAdapter");
                ManagementObjectCollection ManageObjs = mc.GetInstances();
                foreach (ManagementObject mo in ManageObjs)
                {
                    if (match(mo, x))
                        mos.Add(mo);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("GetDeviceManagementObjects(MatchDelegate,object): " + e.ToString());
                // A failure midway clears any adapters already collected, so the caller gets
                // either the full match list or an empty one.
                mos.Clear();
            }
            mos.TrimExcess();
            return mos;
        }

        static bool MatchPNPDeviceID(ManagementObject mo, object x)
        {
            String pnpId = PNPDeviceID(mo);
            String wantedPnpId = (String)x;
            if (pnpId == null)
                return false;
            // This is a substring test: a wanted id that is part of a longer PNP id also matches,
            // and the first such adapter wins.
            return pnpId.Contains(wantedPnpId);
        }

        static bool MatchGuid(ManagementObject mo, object x)
        {
            String guidString = (String)mo["GUID"];
            String wantedGuidString = (String)x;
            if (guidString == null)
                return false;
            try
            {
                // Both strings are parsed to Guid so that differences in case or braces do not
                // matter. A malformed value on either side gives no match.
                Guid deviceGuid = new Guid(guidString);
                Guid wantedGuid = new Guid(wantedGuidString);
                return deviceGuid.Equals(wantedGuid);
            }
            catch
            {
                return false;
            }
        }

        static bool MatchDisabledPhysicalWifi(ManagementObject mo, object x)
        {
            try
            {
                // Matches physical adapters that DeviceEnabled reports as not working. A missing
                // or non-Boolean PhysicalAdapter value throws and counts as no match.
                var isPhysical = (Boolean)mo["PhysicalAdapter"];
                if (DeviceEnabled(mo))
                    return false;
                if (!isPhysical)
                    return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        static bool MatchPhysicalAdapter(ManagementObject mo, object x)
        {
            try
            {
                var isPhysical = (Boolean)mo["PhysicalAdapter"];
                if (!isPhysical)
                    return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        static bool DeviceEnabled(ManagementObject mo)
        {
            // A code of 0 counts as enabled and any other code as not. The cast throws if the
            // property is absent.
            UInt32 errorCode = (UInt32)mo["ConfigManagerErrorCode"];

            if (errorCode != 0)
                return false;
            return true;
        }

        static string PNPDeviceID(ManagementObject mo)
        {
            return (String)mo["PNPDeviceID"];
        }

        static string GUID(ManagementObject mo)
        {
            return (String)mo["GUID"];
        }


        static void EnableDevice(string pnpId)
        {
            string output = "";
            // The PNP id is quoted after "@" in the argument, giving a shape such as enable @"<pnp
            // id>".
            RunDevcon(" enable @\"" + pnpId + "\"", out output);
            Logger.Instance.Info(output);

            // The pause gives the device state time to change before the caller looks the device
            // up again.
            Thread.Sleep(1000);
        }

        static void DisableDevice(string pnpId)
        {
            string output = "";
            RunDevcon(" disable @\"" + pnpId + "\"", out output);
            Logger.Instance.Info(output);
            Thread.Sleep(1000);
        }

        static bool Enable(ManagementObject mo)
        {
            if (mo == null)
            {
                return false;
            }

            if (DeviceEnabled(mo))
            {
                return true;
            }
            String pnpid = PNPDeviceID(mo);
            EnableDevice(pnpid);
            // The old object holds property values read before the change, so the device is
            // fetched again by its PNP id to read the new ConfigManagerErrorCode.
            mo = GetDeviceManagementObject(MatchPNPDeviceID, PNPDeviceID(mo));
            if (mo == null)
                return false;
            return DeviceEnabled(mo);
        }


        static bool Disable(ManagementObject mo)
        {
            if (mo == null)
            {
                return false;
            }

            if (!DeviceEnabled(mo))
            {
                return true;
            }

            String pnpid = PNPDeviceID(mo);
            DisableDevice(pnpid);
            mo = GetDeviceManagementObject(MatchPNPDeviceID, PNPDeviceID(mo));

            if (mo == null)
            {
                return false;
            }

            return !DeviceEnabled(mo);
        }

        public static bool Enable(Guid id)
        {
            ManagementObject mo = GetDeviceManagementObject(MatchGuid, id.ToString());
            return Enable(mo);
        }

        public static bool Disable(Guid id)
        {
            ManagementObject mo = GetDeviceManagementObject(MatchGuid, id.ToString());
            return Disable(mo);
        }

        static bool MatchVirtualWifi(ManagementObject mo, object x)
        {
            String pnpid = PNPDeviceID(mo);
            if (pnpid == null)
                return false;

            // Any id containing "VWIFIMP" qualifies, which already covers "VWIFIMP_SAP", unless it
            // also contains "VWIFIMP_WFD". For example, an id with "VWIFIMP_WFD" is skipped and
            // the search moves on.
            String[] matchstrings = new String[] { "VWIFIMP_SAP", "VWIFIMP" };
            foreach (var m in matchstrings)
            {
                if (pnpid.Contains(m))
                {
                    if (!pnpid.Contains("VWIFIMP_WFD"))
                        return true;
                }
            }
            return false;
        }

        public static bool EnableVirtualWifi()
        {
            ManagementObject mo = GetDeviceManagementObject(MatchVirtualWifi, null);
            // When no virtual wifi adapter is present the lookup gives null, which is reported as
            // false.
            return mo != null && Enable(mo);
        }

        public static bool DisableVirtualWifi()
        {
            ManagementObject mo = GetDeviceManagementObject(MatchVirtualWifi, null);
            return mo != null && Disable(mo);
        }

        public static bool EnablePhysicalWifi()
        {
            // Each enable result is ignored. Success is judged afterwards only by whether
            // WlanClient lists at least one wireless interface.
            List<ManagementObject> mos = GetDeviceManagementObjects(MatchDisabledPhysicalWifi, null);
            foreach (ManagementObject m in mos)
            {
                Enable(m);
            }

            WlanClient wlanClient = new WlanClient();
            return wlanClient.Interfaces.Length > 0;
        }

        public static bool DisablePhysicalWifi()
        {
            WlanClient wlanClient = new WlanClient();
            var wlanInterfaces = wlanClient.Interfaces;
            for (int i = 0; i < wlanInterfaces.Length; i++)
            {
                var wlanInterface = wlanInterfaces[i];
                // Each WLAN interface GUID is matched against Win32_NetworkAdapter GUIDs. An
                // interface with no match reaches Disable as null and is passed over.
                Disable(wlanInterface.InterfaceGuid);
            }

            // Interfaces is read again after the loop, and the result is true only when it lists
            // none.
            return wlanClient.Interfaces.Length < 1;
        }

        public static ManagementObject GetVirtualWifiMo()
        {
            return GetDeviceManagementObject(MatchVirtualWifi, null);
        }

        public static Guid GetVirtualWifiAdapterId()
        {
            ManagementObject mo = GetDeviceManagementObject(MatchVirtualWifi, null);
            if (mo != null)
            {
                String idstring = (String)mo["GUID"];
                return GuidWrapper.Parse(idstring);
            }
            // Guid.Empty is returned when no virtual adapter is found, and also when its GUID
            // property cannot be parsed.
            return new Guid();
        }

        public static List<Guid> GetPhysicalAdapterIds()
        {
            List<ManagementObject> mos = GetDeviceManagementObjects(MatchPhysicalAdapter, null);
            List<Guid> ids = new List<Guid>();
            String idstring = "";
            foreach (ManagementObject m in mos)
            {
                idstring = (String)m["GUID"];
                // A null or malformed GUID property adds Guid.Empty to the list rather than being
                // skipped.
                ids.Add(GuidWrapper.Parse(idstring));
            }
            ids.TrimExcess();
            return ids;
        }
    }
}
