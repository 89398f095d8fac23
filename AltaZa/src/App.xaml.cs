using System;
using System.Windows;

using FenbeRia;

using TransCmd;

namespace AltaZa
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// "zh-cn" or "en-us"; the host window changes it through CMDTYPE_SET_LANGUAGE.
        /// </summary>
        public static string languageflag = "zh-cn";
        public static bool topmostflag = false;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            loggers.loger.Instance.Info("ics window start");
            IniFile.CreateInstance();
            // 8878 is the port that StateHotSpotStoping sends its "close window" command to.
            CmdServer.CreateInstance(8878);
            CmdServer.Instance.start();
        }
    }
}
