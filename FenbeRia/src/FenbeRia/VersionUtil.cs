/*
 * Holds static version details, and CreateVersionInfo must run before VersionCode, VersionName or
 * VersionLang are read, while OsType, Channel and DevVerName need no setup.
 */
using System;

namespace FenbeRia
{
    public class VersionUtil
    {
        public static string DevVerName { get { return "[DevVerName-xx-F201503191216]"; } } //  当前功能名, 创建日期 -年月日时分
        public static int VersionCode { get; set; }
        public static string VersionName { get; private set; }
        public static string OsType { get
        {
            // Version 6.1 yields "Windows6.1".
            Version osver = Environment.OSVersion.Version;
            string fmt= "Windows{0}.{1}";
            return string.Format(fmt, osver.Major, osver.Minor);
        } }
        public static string VersionLang { get; set; }
        public static string Channel { get { return "iampc"; } }
        public static int CreateVersionInfo(int major, int minor, int build, int minorRev)
        {
            var cur_culture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            VersionLang = cur_culture.Name;
            int number = (((major) * 10000) + ((minor) * 100 ) + (minorRev));
            var vname_format = "{0}.{1}.{2}.{3}";
            VersionCode = number;
            VersionName = string.Format(vname_format, major, minor, build, minorRev);
            return number; 
        }
    }
}
