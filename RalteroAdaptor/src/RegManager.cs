/*
 * Reads the Windows registry on behalf of the rest of the program. GetRalteroInstallPath scans the
 * Uninstall keys in HKEY_LOCAL_MACHINE for a subkey whose name contains a fixed GUID and returns
 * its InstallLocation value, or an empty string when none is found. IsKeyExists checks whether a
 * named entry exists under the all-files context menu key in HKEY_CLASSES_ROOT. Instance is
 * created lazily on first use.
 */
using Microsoft.Win32;
using System;

namespace RalteroAdaptor
{
    class RegManager
    {
        private static RegManager m_instance = null;
        private RegManager()
        {

        }


        //静态变量由于不依赖于类的特定实例，被类的所有实例共享。 
        //只要类被加载了，这个静态变量就会被分配空间，才可以被使用。 
        //说的资料上也是只有在类被加 载的时候初始化一次
        public static RegManager Instance
        {
            get
            {
                if (m_instance == null)
                {
                    m_instance = new RegManager();
                }
                return m_instance;
            }
        }

        /// <summary>
        /// Replaces the stored instance; Instance already creates one on first read, so this call
        /// is not needed beforehand.
        /// </summary>
        public void CreateInstance()
        {
            m_instance = new RegManager();
        }

        /// <summary>
        /// 判断菜单栏是否存在此菜单
        /// </summary>
        /// <param name="strKeyName"></param>
        /// <returns></returns>
        public bool IsKeyExists(string strKeyName)
        {
            RegistryKey local = Registry.ClassesRoot;

            // "*\shell" under HKEY_CLASSES_ROOT holds the context-menu verbs shown for every file
            // type.
            RegistryKey shellKey = local.OpenSubKey(@"*\shell");

            string[] subkeys = shellKey.GetSubKeyNames();
            foreach (string subKeyName in subkeys)
            {
                // Exact, case-sensitive comparison; only a subkey whose full name equals
                // strKeyName returns true.
                if (subKeyName == strKeyName)
                {
                    local.Close();
                    return true;
                }
            }

            local.Close();

            return false;
        }
        //获取Zapya安装路径
        private static string InstallDirKeyName = "InstallLocation";
        //******  windows 64 : "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall" +"{GUID}"
        //******  windows 32 : "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" +"{GUID}"
        private static string RalteroGUID = "{26096B28-1A2B-416E-BC67-B9A0A1CBB10E}";

        /// <summary>
        /// 安装路径
        /// </summary>
        /// <returns></returns>
        public string GetRalteroInstallPath()
        {
            string GUID = RalteroGUID;
            string retinstallpath = "";
            try
            {
                RegistryKey local = Registry.LocalMachine;
                // Read through the default registry view of the running process.
                RegistryKey rootpath = local.OpenSubKey(String.Format("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"));
                try
                {
                    string[] keynames = rootpath.GetSubKeyNames();
                    foreach (string keyname in keynames)
                    {
                        // Contains rather than equality, so a subkey name holding the GUID inside
                        // a longer name also matches; with several matches, the last one read
                        // wins.
                        if (keyname.Contains(GUID))
                        {
                            RegistryKey subkey = rootpath.OpenSubKey(keyname);
                            // A missing value makes GetValue return null, so the result can be
                            // null instead of empty.
                            retinstallpath = (String)subkey.GetValue(InstallDirKeyName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logers.Instance.Error(String.Format("{0}", ex.Message));
                }

                // Searched after the first key and overwriting its result, so a match under
                // WOW6432Node takes precedence.
                rootpath = local.OpenSubKey(String.Format("SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\"));
                {
                    // If this key is missing, rootpath is null and the call throws outside the
                    // inner try. The outer catch logs it, and any path found in the first search
                    // is still returned.
                    string[] keynames = rootpath.GetSubKeyNames();
                    try
                    {
                        foreach (string keyname in keynames)
                        {
                            if (keyname.Contains(GUID))
                            {
                                RegistryKey subkey = rootpath.OpenSubKey(keyname);
                                retinstallpath = (String)subkey.GetValue(InstallDirKeyName);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logers.Instance.Error(String.Format("{0}", ex.Message));
                    }
                }
            }
            catch (Exception ex)
            {
                Logers.Instance.Error(String.Format("{0}", ex.Message));
            }
            // An empty string when neither Uninstall key has a matching subkey.
            return retinstallpath;
        }
    }
}
