using System;

using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.Permissions;

namespace FenbeRia
{
    /// <summary>
    /// Per-user settings stored in an INI file through the kernel32 profile functions. Every getter
    /// reads the file again and every setter writes it straight away. The string setters pass
    /// through WriteValue, so a null argument throws ArgumentNullException.
    /// </summary>
    public class IniFile
    {
        /// <summary>
        /// Buffer size in characters used for the reads from the profile API.
        /// </summary>
        public const int MaxSectionSize = 32767;
        private string m_path;
        private static IniFile instance = null;
        private bool systemSupportAp = true;

        private IniFile(string path)
        {
            // The profile functions look in the Windows directory when given a bare file name, so
            // the path is made absolute here.
            m_path = System.IO.Path.GetFullPath(path);
            AppVersion();
            GetIniVersion();
        }

        public string Path
        {
            get
            {
                return m_path;
            }
        }

        [SuppressUnmanagedCodeSecurity]
        static class NativeMethods
        {
            #region dllimport

            /// <summary>
            /// Retrieves an array containing the names of the sections in the specified initialization file.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            public static extern int GetPrivateProfileSectionNames(IntPtr lpszReturnBuffer, uint nSize, string lpFileName);

            /// <summary>
            /// Retrieves the string associated with the specified key in the specified INI file's section. 
            /// If the key is not found, the function copies a default string value into the buffer.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            public static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName);

            /// <summary>
            /// Retrieves the string associated with the specified key in the specified INI file's section. 
            /// If the key is not found, the function copies a default string value into the buffer.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            public static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, [In, Out] char[] lpReturnedString, int nSize, string lpFileName);

            /// <summary>
            /// Retrieves the string associated with the specified key in the specified INI file's section. 
            /// If the key is not found, the function copies a default string value into the buffer.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            public static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, IntPtr lpReturnedString, uint nSize, string lpFileName);

            /// <summary>
            /// Retrieves an INI file an integer associated with a key in the specified section.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            public static extern int GetPrivateProfileInt(string lpAppName, string lpKeyName, int lpDefault, string lpFileName);

            /// <summary>
            /// Retrieves the values of all keys for the specified section. Each key has the form Key=Value and is null terminated.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            public static extern int GetPrivateProfileSection(string lpAppName, IntPtr lpReturnedString, uint nSize, string lpFileName);

            /// <summary>
            /// Copies a string into the specified section of an initialization file.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);
            #endregion
        }

        /// <summary>Returns the value of the specified item as a string. If the value is null or empty or does not exist in the ini file then the default value is returned.</summary>
        /// <param name="sectionName">The section in which the keyname is found</param>
        /// <param name="keyName">The key whose value is being retrieved</param>
        /// <param name="defaultValue">The default value to return if the specified key/value is not found.</param>
        public string GetString(string sectionName, string keyName, string defaultValue)
        {
            if (sectionName == null)
                throw new System.ArgumentNullException("sectionName");
            if (keyName == null)
                throw new System.ArgumentNullException("keyName");

            // Values longer than MaxSectionSize characters are cut off at the buffer size.
            var stringBuilder = new StringBuilder(MaxSectionSize);
            uint ret = NativeMethods.GetPrivateProfileString(sectionName, keyName, defaultValue, stringBuilder, MaxSectionSize, m_path);

            // ret is unsigned, so this only catches 0. That covers a missing key and also a key
            // present with an empty value. Both return defaultValue, which may itself be null.
            if (ret <= 0)
                return defaultValue;

            return stringBuilder.ToString();
        }

        /// <summary>Returns the value of the specified item as a 16-bit integer. If the value is null or empty or does not exist in the ini file then the default value is returned.</summary>
        /// <param name="sectionName">The section in which the keyname is found</param>
        /// <param name="keyName">The key whose value is being retrieved</param>
        /// <param name="defaultValue">The default value to return if the specified key/value is not found.</param>
        public int GetInt16(string sectionName, string keyName, short defaultValue)
        {
            int value = this.GetInt32(sectionName, keyName, defaultValue);
            // Convert.ToInt16 throws OverflowException for stored values outside -32768..32767.
            return Convert.ToInt16(value);
        }

        /// <summary>Returns the value of the specified item as a 32-bit integer. If the value is null or empty or does not exist in the ini file then the default value is returned.</summary>
        /// <param name="sectionName">The section in which the keyname is found</param>
        /// <param name="keyName">The key whose value is being retrieved</param>
        /// <param name="defaultValue">The default value to return if the specified key/value is not found.</param>
        public int GetInt32(string sectionName, string keyName, int defaultValue)
        {
            if (sectionName == null)
                throw new System.ArgumentNullException("sectionName");
            if (keyName == null)
                throw new System.ArgumentNullException("keyName");

            // Both the lookup and the integer parsing are done by the profile API. defaultValue
            // comes back when the key is missing.
            return NativeMethods.GetPrivateProfileInt(sectionName, keyName, defaultValue, m_path);
        }

        /// <summary>Returns the value of the specified item as a double. If the value is null or empty or does not exist in the ini file then the default value is returned.</summary>
        /// <param name="sectionName">The section in which the keyname is found</param>
        /// <param name="keyName">The key whose value is being retrieved</param>
        /// <param name="defaultValue">The default value to return if the specified key/value is not found.</param>
        public double GetDouble(string sectionName, string keyName, double defaultValue)
        {
            string value = this.GetString(sectionName, keyName, "");

            if (value == null || value.Length == 0)
                return defaultValue;

            // Parsed with the invariant culture to match WriteValue(double). A value written as
            // "1.5" reads back correctly under any user locale. Non-numeric text throws
            // FormatException.
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Retrieves all the values in specified section as a list of key value pairs. If the value is null or empty then an empty list is returned.</summary>
        /// <param name="sectionName">The section in the ini file</param>
        /// <returns>A list of name/value pairs of keys and values in the section</returns>
        public List<KeyValuePair<string, string>> GetSectionValuesAsList(string sectionName)
        {
            if (sectionName == null)
                throw new System.ArgumentNullException("sectionName");

            IntPtr pReturnedString = Marshal.AllocCoTaskMem(MaxSectionSize * sizeof(char));

            string[] lines;

            try
            {
                int bytesReturned = NativeMethods.GetPrivateProfileSection(sectionName, pReturnedString, MaxSectionSize, m_path);
                lines = ConvertNullSeperatedStringToStringArray(pReturnedString, bytesReturned);
            }
            finally
            {
                Marshal.FreeCoTaskMem(pReturnedString);
            }

            List<KeyValuePair<string, string>> retVal = new List<KeyValuePair<string, string>>(lines.Length);

            for (int i = 0; i < lines.Length; i++)
            {
                // The split is at the first '=', so values may contain '='. For example, "a=b=c"
                // gives key "a" and value "b=c". A line with no '=' makes IndexOf return -1, and
                // Substring then throws ArgumentOutOfRangeException.
                var index = lines[i].IndexOf('=');
                var key = lines[i].Substring(0, index);
                var value = lines[i].Substring(index + 1, lines[i].Length - index - 1);
                retVal.Add(new KeyValuePair<string, string>(key, value));
            }

            return retVal;
        }

        /// <summary>Retrieves all the values in specified section as a dictionary.</summary>
        /// <param name="sectionName">The section in the ini file</param>
        /// <returns>A dictionary of values in the section</returns>
        public Dictionary<string, string> GetSectionValues(string sectionName)
        {
            var nameValues = this.GetSectionValuesAsList(sectionName);

            var retVal = new Dictionary<string, string>(nameValues.Count);

            foreach (var kvp in nameValues)
            {
                // With duplicate keys in a section, the first occurrence wins and later ones are
                // ignored.
                if (!retVal.ContainsKey(kvp.Key))
                    retVal.Add(kvp.Key, kvp.Value);
            }

            return retVal;
        }

        /// <summary>Retrieves an array of key names in the specified section. If the value is null or empty then empty array is returned.</summary>
        /// <param name="sectionName">The section in the ini file</param>
        /// <returns>An array of key names in the section</returns>
        public string[] GetKeyNames(string sectionName)
        {
            if (sectionName == null)
                throw new System.ArgumentNullException("sectionName");

            IntPtr pReturnedString = Marshal.AllocCoTaskMem(MaxSectionSize * sizeof(char));

            int bytesReturned;
            string[] keys;

            try
            {
                // A null key name makes the profile API return every key name in the section as a
                // null-separated list.
                bytesReturned = NativeMethods.GetPrivateProfileString(sectionName, null, null, pReturnedString, MaxSectionSize, m_path);
                keys = ConvertNullSeperatedStringToStringArray(pReturnedString, bytesReturned);
            }
            finally
            {
                Marshal.FreeCoTaskMem(pReturnedString);
            }

            return keys;
        }

        public string[] GetSectionNames()
        {
            string[] names;

            IntPtr pSectionNames = Marshal.AllocCoTaskMem(MaxSectionSize * sizeof(char));

            int bytesReturned;

            try
            {
                // '\0' null character is used to delimit the string but 2 null characters are used to end.
                bytesReturned = NativeMethods.GetPrivateProfileSectionNames(pSectionNames, MaxSectionSize, m_path);
                names = ConvertNullSeperatedStringToStringArray(pSectionNames, bytesReturned);
            }
            finally
            {
                Marshal.FreeCoTaskMem(pSectionNames);
            }

            return names;
        }

        private static string[] ConvertNullSeperatedStringToStringArray(IntPtr ptr, int valLength)
        {
            // A zero length returns an empty array here. Splitting an empty string would give one
            // empty entry instead.
            if (valLength == 0)
            {
                return new string[0];
            }

            // valLength counts characters up to, but not including, the final null. Dropping one
            // more character removes the last separator, so Split gives no trailing empty entry.
            // For example, "A\0B\0" with length 4 becomes "A\0B", which splits to ["A","B"].
            string str = Marshal.PtrToStringAuto(ptr, valLength - 1);
            string[] theArray = str.Split(new[] { '\0' });
            return theArray;
        }

        private void WriteValueInternal(string sectionName, string keyName, string value)
        {
            // A null key makes the profile API delete the whole section, and a null value deletes
            // the key. DeleteKey and DeleteSection rely on this. SetLastError lets Win32Exception
            // pick up the failure code.
            if (!NativeMethods.WritePrivateProfileString(sectionName, keyName, value, m_path))
            {
                throw new Win32Exception();
            }
        }

        /// <summary>Writes the specified name and value pair into the specified section.</summary>
        /// <param name="sectionName">The name of the section to write to</param>
        /// <param name="keyName">The name of the key to write to</param>
        /// <param name="value">The value to write</param>
        public void WriteValue(string sectionName, string keyName, string value)
        {

            if (sectionName == null)
                throw new ArgumentNullException("sectionName");
            if (keyName == null)
                throw new ArgumentNullException("keyName");
            // A null value is rejected here because passing it through would delete the key
            // instead of writing it.
            if (value == null)
                throw new ArgumentNullException("value");

            WriteValueInternal(sectionName, keyName, value);
        }

        /// <summary>Writes the specified name and value pair into the specified section.</summary>
        /// <param name="sectionName">The name of the section to write to.</param>
        /// <param name="keyName">The name of the key to write to</param>
        /// <param name="value">The value to write</param>
        public void WriteValue(string sectionName, string keyName, short value)
        {
            WriteValue(sectionName, keyName, (int)value);
        }

        /// <summary>Writes the specified name and value pair into the specified section.</summary>
        /// <param name="sectionName">The name of the section to write to</param>
        /// <param name="keyName">The name of the key to write to.</param>
        /// <param name="value">The value to write</param>
        public void WriteValue(string sectionName, string keyName, int value)
        {
            WriteValue(sectionName, keyName, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Writes the specified name and value pair into the specified section.</summary>
        /// <param name="sectionName">The name of the section to write to.</param>
        /// <param name="keyName">The name of the key to write to</param>
        /// <param name="value">The value to write</param>
        public void WriteValue(string sectionName, string keyName, float value)
        {
            WriteValue(sectionName, keyName, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Writes the specified name and value pair into the specified section.</summary>
        /// <param name="sectionName">The name of the section to write to</param>
        /// <param name="keyName">The name of the key to write to</param>
        /// <param name="value">The value to write</param>
        public void WriteValue(string sectionName, string keyName, double value)
        {
            WriteValue(sectionName, keyName, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Deletes the specified key and its value from the ini file.</summary>
        /// <param name="sectionName">The section in the ini file</param>
        /// <param name="keyName">The key name to delete</param>
        public void DeleteKey(string sectionName, string keyName)
        {
            if (sectionName == null)
                throw new ArgumentNullException("sectionName");
            if (keyName == null)
                throw new ArgumentNullException("keyName");

            WriteValueInternal(sectionName, keyName, null);
        }

        /// <summary>
        /// Deletes the specified section and all the values in that section.
        /// </summary>
        /// <param name="sectionName">The section to delete.</param>
        public void DeleteSection(string sectionName)
        {
            if (sectionName == null)
                throw new ArgumentNullException("sectionName");

            WriteValueInternal(sectionName, null, null);
        }

        /// <summary>
        /// Stays null until CreateInstance has run.
        /// </summary>
        public static IniFile Instance
        {
            get
            {
                return instance;
            }
        }

        public static void CreateInstance()
        {
            // The file lives under the per-user local application data folder. The folders are
            // created first so the profile API has a directory in which to create the file.
            string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            path += "\\PelvaDor";
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            path += "\\Raltero";
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            instance = new IniFile(path + "\\Raltero.ini");
        }

        public int AppVersion()
        {
            return VersionUtil.VersionCode;
        }

        public int GetIniVersion()
        {
            return this.GetInt32("Info", "IniVer", 0);
        }

        public void SetIniVersion(int ver)
        {
            this.WriteValue("Info", "IniVer", ver);
        }


        public string GetFileSavePath()
        {
            // Returns the literal "N/A" when no save path has been stored, so callers have to
            // compare against that text.
            return this.GetString("Info", "FileSavePath", "N/A");
        }

        public void SetFileSavePath(string path)
        {
            this.WriteValue("Info", "FileSavePath", path);
        }


        public string GetLocalDeviceName()
        {
            try
            {
                string base64value = this.GetString("Info", "HotspotName", "");
                // The name is stored as Base64 of its UTF-8 bytes, which keeps it within ASCII
                // characters in the file. For example, "Zé" is stored as "WsOp". A missing key
                // gives "", which decodes to an empty name. Invalid Base64 throws FormatException,
                // which is caught and returns "".
                byte[] encbuff = Convert.FromBase64String(base64value);
                return UTF8Encoding.UTF8.GetString(encbuff);
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex.Message);
                return "";
            }
        }

        public void SetLocalDeviceName(string name)
        {
            try
            {
                // A null name throws here; the exception is logged and nothing is written.
                byte[] encbuff = System.Text.UTF8Encoding.UTF8.GetBytes(name);
                string base64value = Convert.ToBase64String(encbuff,Base64FormattingOptions.None);
                this.WriteValue("Info", "HotspotName", base64value);
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex.Message);
            }
        }

        public string GetHotspotPwd()
        {
            return this.GetString("Info", "HotspotPwd", "");
        }

        public void SetHotspotPwd(string password)
        {
            this.WriteValue("Info", "HotspotPwd", password);
        }

        public string GetShowNextFlag()
        {
            return this.GetString("Info", "ShowNextFlag", "");
        }

        public void SetShowNextFlag(string flag)
        {
            this.WriteValue("Info", "ShowNextFlag", flag);
        }

        public string GetShowCloseFlag()
        {
            return this.GetString("Info", "ShowCloseFlag", "");
        }

        public void SetShowCloseFlag(string flag)
        {
            this.WriteValue("Info", "ShowCloseFlag", flag);
        }

        public string GetAutoStartFlag()
        {
            return this.GetString("Info", "AutoStartFlag", "");
        }

        public void SetAutoStartFlag(string flag)
        {
            this.WriteValue("Info", "AutoStartFlag", flag);
        }

        public string GetLanguageFlag()
        {
            return this.GetString("Info", "LanguageFlag", "");
        }

        public void SetLanguageFlag(string flag)
        {
            this.WriteValue("Info", "LanguageFlag", flag);
        }

        public string GetIcsSwitch()
        {
            return this.GetString("Info", "IcsSwitch", "");
        }

        public void SetIcsSwitch(string flag)
        {
            this.WriteValue("Info", "IcsSwitch", flag);
        }

        public int GetDefaultGroupMode()
        {
            // The stored key is DefaultConnectMode. A missing key reads as mode 0.
            return this.GetInt32("Info", "DefaultConnectMode", 0);
        }

        public void SetDefaultGroupMode(int mode)
        {
            this.WriteValue("Info", "DefaultConnectMode", mode);
        }

        /// <summary>
        /// This setting is held only in memory. It starts as true and is never read from or written
        /// to the file.
        /// </summary>
        public bool IsSystemSupportAp()
        {
            return systemSupportAp;
        }
        public void SetSystemSupportAp(bool b)
        {
            systemSupportAp = b;
        }
        public bool IsClearHotspot()
        {
            
            int isClearHotspot = this.GetInt32("Info", "IsClearHotspot", 0);

            // Any nonzero stored value reads as true.
            if (isClearHotspot == 0 )
                return false;
            else
                return true;
        }

        public void SetClearHotspot(bool b)
        {
            int val = b ? 1 : 0;
            this.WriteValue("Info", "IsClearHotspot", val);
        }

		public bool IsStaticIP()
        {
            
            int isStaticIP = this.GetInt32("Info", "IsStaticIP", 0);

            if (isStaticIP == 0 )
                return false;
            else
                return true;
        }

        public void SetStaticIP(bool b)
        {
            int val = b ? 1 : 0;
            this.WriteValue("Info", "IsStaticIP", val);
        }

		public bool IsDevelopMode()
        {
            
            int isDevelopMode = this.GetInt32("Info", "IsDevelopMode", 0);

            if (isDevelopMode == 0 )
                return false;
            else
                return true;
        }


        public void SetKuaiyaUser(string str)
        {
            // The value is stored in encrypted form under ApiConfig/KuainaUser2, not as plain
            // text.
            string encrypted = Utilities.AesEncrypt(str);
            this.WriteValue("ApiConfig", "KuainaUser2", encrypted);
        }

        /// <summary>
        /// A missing entry returns "" without calling AesDecrypt. Otherwise the stored value is
        /// passed to AesDecrypt and its result returned.
        /// </summary>
        public string GetKuaiyaUser()
        {
            var str = this.GetString("ApiConfig", "KuainaUser2", "");
            if (str == "")
                return "";
            
            return Utilities.AesDecrypt(str);
        }



        public bool IsAsymmetricMode()
        {
            var flag = this.GetInt32("Info", "IsAsym", 0);
            // Only exactly 1 counts as true here; 2 reads as false. The clear-hotspot, static-IP
            // and develop-mode readers treat any nonzero value as true.
            return flag == 1 ? true : false;
        }

        public void SetAsymmetricMode(bool b)
        {
            int val = b ? 1 : 0;
            this.WriteValue("Info", "IsAsym", val);
        }

        public string GetDefaultfold()
        {
            return this.GetString("Info", "DefaultFolder", "");
        }

        public void SetDefaultfold(string flag)
        {
            this.WriteValue("Info", "DefaultFolder", flag);
        }
         public string GetDefaultfoldFlag()
        {
            return this.GetString("Info", "DefaultFolderFlag", "");
        }

        public void SetDefaultfoldFlag(string flag)
        {
            this.WriteValue("Info", "DefaultFolderFlag", flag);
        }

         public string GetCustomfoldFlag()
        {
            return this.GetString("Info", "CustomFolderFlag", "");
        }

        public void SetCustomfoldFlag(string flag)
        {
            this.WriteValue("Info", "CustomFolderFlag", flag);
        }

        public string GetCloudfoldFlag()
        {
            return this.GetString("Info", "CloudFolderFlag", "");
        }

        public void SetCloudfoldFlag(string flag)
        {
            this.WriteValue("Info", "CloudFolderFlag", flag);
        }
        public string GetCustomfold()
        {
            return this.GetString("Info", "CustomFolder", "");
        }

        public void SetCustomfold(string flag)
        {
            this.WriteValue("Info", "CustomFolder", flag);
        }

         public string GetScanfold()
        {
            return this.GetString("Info", "ScanFolder", "");
        }

        public void SetScanfold(string flag)
        {
            this.WriteValue("Info", "ScanFolder", flag);
        }
        
        public string GetDisplayName()
        {
            return this.GetString("Info", "DisplayName", "");
        }

        public void SetDisplayName(string name)
        {
            this.WriteValue("Info", "DisplayName", name);
        }

        public string GetAutoStartICS()
        {
            return this.GetString("Info", "AutoStartICS", "");
        }

        public void SetAutoStartICS(string name)
        {
            this.WriteValue("Info", "AutoStartICS", name);
        }

        /// <summary>
        /// The device names of the adapters registered as ICS targets, as one ';'-separated string.
        /// </summary>
        public string GetVirtualHost()
        {
            return this.GetString("Info", "VirtualHost", "");
        }

        public void AddVirtualHost(string deviceName)
        {
            this.WriteValue("Info", "VirtualHost", this.GetVirtualHost() + deviceName + ";");
        }

    }
}
