using Microsoft.Win32;
using System;
using System.Windows;

namespace FenbeRia.Utils
{
    public enum InstallLanguageType
    {
        em_zh,
        em_en
    }

    public class InstallLanguage
    {

        /// <summary>
        /// Returns em_zh only for "Zh"; any other outcome yields em_en.
        /// </summary>
        public static InstallLanguageType GetInstallLanguage()
        {
            try
            {
                RegistryKey lm = Registry.LocalMachine;
                // Null when the key is absent.
                RegistryKey registry = lm.OpenSubKey("Software\\Raltero\\Settings");
                if (registry != null)
                {
                    string regField = "InstallLanguage";
                    // A missing value makes the cast give null, so Equals throws and the catch
                    // returns English; a non-string value makes the cast throw. Matching is
                    // case-sensitive.
                    string value = (string)registry.GetValue(regField);
                    if (value.Equals("Zh"))
                    {
                        return InstallLanguageType.em_zh;
                    }
                    else if (value.Equals("En"))
                    {
                        return InstallLanguageType.em_en;
                    }
                }
            }
			catch
			{
				return InstallLanguageType.em_en;
			}
            return InstallLanguageType.em_en;
        }

    }
}
