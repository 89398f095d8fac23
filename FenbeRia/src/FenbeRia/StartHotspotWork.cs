/*
 * Starts and stops the machine's hosted Wi-Fi network through VirtualWifi. The SSID comes from the
 * local device name, and the default password from the short MAC that SSIDTranslator extracts.
 * GenerateHotspotSSID stores that default password on first use, which is why StartHotspot calls
 * it before reading the stored password.
 */
using System;
using System.Windows;
using loggers;
using System.Net.NetworkInformation;
using NativeWifi;

namespace FenbeRia
{
    public class StartHotspotWork
    {
        public static string GeneratePasswordFromSsid(string matchedSsid)
        {
            SsidInfo ssidInfo = SSIDTranslator.GenerateSsidInfo(matchedSsid);
            return StartHotspotWork.GeneratePasswordFromMac(ssidInfo.shortMac);
        }

        public static string GenerateHotspotSSID()
        {
            string deviceName = IniFile.Instance.GetLocalDeviceName();
            bool isAscii = true;
            if (!Utilities.IsAsciiString(deviceName)) { 
                isAscii = false;
            }
            // This first SSID only serves to derive the default password. The returned SSID is
            // built again below.
            string hotspotSsid = SSIDTranslator.GenerateSsid(deviceName, isAscii, true);
            string standardPassword = StartHotspotWork.GeneratePasswordFromSsid(hotspotSsid);
            string savedPassword = IniFile.Instance.GetHotspotPwd();
            if (savedPassword == null || savedPassword == "")
            {
                savedPassword = standardPassword;
                IniFile.Instance.SetHotspotPwd(savedPassword);
            }
            bool useStandard = true;
            // The last GenerateSsid argument tells it whether the stored password still equals the
            // derived one.
            if (savedPassword != standardPassword)
            {
                useStandard = false;
            }
            hotspotSsid = SSIDTranslator.GenerateSsid(deviceName, isAscii, useStandard);
            return hotspotSsid;
        }

        /// <summary>
        /// Start the hosted network
        /// </summary>
        /// <returns>result of starting the hosted network, or -1 on error</returns>
        public static int StartHotspot()
        {
            try
            {
                string ssid = GenerateHotspotSSID();
                string password = IniFile.Instance.GetHotspotPwd();
                loger.Instance.Info(String.Format("Starting Wifi hotspot: id-[{0}]", ssid));
                // Exceptions from the steps above, such as a non-hex short MAC, are logged and
                // return -1.
                return VirtualWifi.StartHostednetwork(ssid, password);
            }
            catch (Exception e)
            {
                loger.Instance.Error(e.Message);
            }
            return -1;
        }

        public static void StopHotspotAsync()
        {
            VirtualWifi.StopHostednetworkNoResult();
        }

        public static int StopHotspotSync()
        {
            return VirtualWifi.StopHostednetwork();
        }

        private static string GeneratePasswordFromMac(String shortMac)
        {
            // Maps each digit 0-9 to a character. Index 0 maps to "2", so the first four password
            // characters never contain "0".
            string[] arrayF = { "2", "1", "2", "3", "4", "5", "6", "7", "8", "9" };
            string password = "12348888";
            // A null or empty short MAC, or one longer than four characters, gets the fixed
            // fallback password.
            if (shortMac == null || shortMac.Length <= 0 || shortMac.Length > 4)
            {
                return password;
            }
            string a, b, c, d;
            // Four characters are used as given. Two or three characters keep only the last two,
            // with a and b set to F. A single character becomes F, F, 0 and that character.
            if (shortMac.Length == 4)
            {
                a = shortMac.Substring(0, 1);
                b = shortMac.Substring(1, 1);
                c = shortMac.Substring(2, 1);
                d = shortMac.Substring(3, 1);
            }
            else if (shortMac.Length > 1)
            {
                a = "F";
                b = "F";
                c = shortMac.Substring(shortMac.Length - 2, 1);
                d = shortMac.Substring(shortMac.Length - 1, 1);
            }
            else
            {
                a = "F";
                b = "F";
                c = "0";
                d = shortMac.Substring(shortMac.Length - 1, 1);
            }

            int ad = (int.Parse(a, System.Globalization.NumberStyles.HexNumber) + 1) * 81 % 10;
            int bd = (int.Parse(b, System.Globalization.NumberStyles.HexNumber) + 2) * 63 % 10;
            // (c & 6) is 0, 2, 4 or 6, and times 45 each ends in 0, so cd is 0.
            int cd = (int.Parse(c, System.Globalization.NumberStyles.HexNumber) & 0x06) * 45 % 10;
            int dd = (int.Parse(d, System.Globalization.NumberStyles.HexNumber) + 4) * 27 % 10;
            int emp = ((ad + 1) * (cd + 3) + (bd + 2) * (dd + 4)) % 10;
            // Example "12AB": ad 2, bd 2, cd 0, dd 5, and emp (3·3 + 4·9) % 10 = 5, so the first
            // four characters are "5222".
            password = arrayF[dd] + arrayF[ad] + arrayF[cd] + arrayF[bd];

            int checkEmp = int.Parse(arrayF[bd]);
            // If emp equals the digit at position four it is shifted by 5. For "12AB", emp 5
            // differs from 2, so the result is "52225555".
            if (emp == checkEmp)
            {
                emp = (emp + 5) % 10;
            }
            password = password + emp + emp + emp + emp;

            return password;
        }
    }
}
