/*
 * Lets the user pick a source and a destination network connection and turns Windows Internet
 * Connection Sharing on or off for that pair through NETCONLib's NetSharingManager. InitSoft fills
 * the three combo boxes from the enumerated connections and picks the starting switch state.
 * Clicking the ball starts icsopenworker, which turns off every existing share and then enables
 * public sharing on the source and private sharing on the destination. Closing runs icscloseworker
 * to turn off all sharing, and then IcsCloseDone closes the window. Commands also arrive as JSON
 * strings through CmdServer.Instance.OnCmdEvent, and their UI changes are queued through
 * Dispatcher.BeginInvoke. Which of sp_switch_on, sp_switch_off and sp_switch_waiting is visible
 * acts as the on/off/busy state that the click and close handlers test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.Runtime.InteropServices.ComTypes;

using NETCONLib;

using TransCmd;

using FenbeRia;

namespace AltaZa
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {

        #region 窗口定义
        /// <summary>
        /// Win32 window functions; MakePosition uses FindWindow and GetWindowRect to place this
        /// window next to another top-level window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool IsZoomed(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern bool FlashWindow(IntPtr hWnd, bool bInvert);
        [DllImport("User32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        private static extern int GetWindowRect(System.IntPtr hwnd, out Rect lpRect);

        /// <summary>
        /// Must keep the Win32 RECT layout of four 32-bit ints in this order, because GetWindowRect
        /// fills it by position through the out parameter; values are screen coordinates in pixels.
        /// </summary>
        public struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        #endregion

        /// <summary>
        /// icsopenworker runs IcsOpenDoWork and icscloseworker runs IcsCloseDoWork off the UI
        /// thread; OnBtnClick starts the open worker only when neither worker is busy.
        /// </summary>
        BackgroundWorker icsopenworker;
        BackgroundWorker icscloseworker;
        /// <summary>
        /// Set to false by InitSoft when no destination connection was found; every ball-button
        /// handler checks it, so the ball neither changes image nor reacts while it is false.
        /// </summary>
        private Boolean functionenable = true;

        /// <summary>
        /// Static reference to the instance set in the constructor, so code outside this instance
        /// can reach the window.
        /// </summary>
        public static MainWindow Current;

        public MainWindow()
        {
            // InitializeComponent has to run before InitSoft, because InitSoft clears and fills
            // the named combo boxes and panels.
            InitializeComponent();
            Current = this;

            InitSoft();
            icsopenworker = new BackgroundWorker();
            icsopenworker.DoWork += new DoWorkEventHandler(IcsOpenDoWork);
            icsopenworker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(IcsOpenDone);
            icsopenworker.WorkerSupportsCancellation = true;

            icscloseworker = new BackgroundWorker();
            icscloseworker.DoWork += new DoWorkEventHandler(IcsCloseDoWork);
            icscloseworker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(IcsCloseDone);
            icscloseworker.WorkerSupportsCancellation = true;
            // Subscribed after both workers exist, so an exit command that arrives right away can
            // still start icscloseworker.
            CmdServer.Instance.OnCmdEvent += new CmdServer.CmdEvent(m_serverevent_CmdEvent);

            // Normalizes App.languageflag and loads the matching language dictionary before the
            // window is first shown.
            langchange(App.languageflag);
            this.Topmost = App.topmostflag;
        }
        private void langchange(String langflag)
        {
            // Any value other than zh-cn or en-us (case-insensitive) falls back to zh-cn; for
            // example "EN-US" becomes "en-us" and "fr-fr" becomes "zh-cn". A null langflag throws
            // NullReferenceException at ToLower, which the callers catch and log.
            if (langflag.ToLower().Equals("zh-cn"))
            {
                langflag = "zh-cn";
            }
            else if (langflag.ToLower().Equals("en-us"))
            {
                langflag = "en-us";
            }
            else {
                langflag = "zh-cn";
            }
            App.languageflag = langflag;
            System.Collections.ObjectModel.Collection<ResourceDictionary> mydics = System.Windows.Application.Current.Resources.MergedDictionaries;
            // Indices are collected first and removed afterwards, because removing from
            // MergedDictionaries inside the foreach would throw InvalidOperationException.
            List<int> del = new List<int>();
            del.Clear();
            int cnt = 0;
            foreach (ResourceDictionary dic in mydics)
            {
                if (dic.Source.ToString().Contains("Languages/"))
                {
                    del.Add(cnt);
                }
                cnt++;
            }
            foreach (int dd in del)
            {
                mydics.RemoveAt(dd);
            }

            ResourceDictionary rd = new ResourceDictionary();
            // Ends up as "Languages/zh-cn.xaml" or "Languages/en-us.xaml", because langflag has
            // already been normalized above.
            String langres = "Languages/zh-cn.xaml";
            try
            {
                langres = string.Format("Languages/{0}.xaml",langflag.ToLower());
            }
            catch (Exception ex)
            {
                langres = "Languages/zh-cn.xaml";
                loggers.loger.Instance.Warn(ex.Message);
            }
            rd.Source = new Uri(langres, UriKind.Relative);
            try
            {
                // The new language dictionary goes in at position 0 of the merged dictionaries;
                // resources looked up with TryFindResource, such as warntitle_closeics, come from
                // it.
                mydics.Insert(0, rd);
            }
            catch (Exception ex1)
            {
                rd.Source = new Uri("Languages/zh-cn.xaml", UriKind.Relative);
                mydics.Insert(0, rd);
                loggers.loger.Instance.Warn(ex1.Message);

            }
        }

        private void m_serverevent_CmdEvent(String msg)
        {
            try
            {
                // msg must be a JSON object whose integer "type" is cast to TransCmdType and whose
                // "data" is a string. Malformed JSON or a missing "type" throws here and is logged
                // by the outer catch. Type values that no case handles are ignored.
                JObject cmdjson = JObject.Parse(msg);
                TransCmdType type = (TransCmdType)((int)cmdjson["type"]);
                switch (type)
                {
                    case TransCmdType.CMDTYPE_SET_LANGUAGE:
                        try
                        {
                            //en-us zh-cn
                            string datajson = (string)cmdjson["data"];
                            // The window is moved 22 units only when the language really changes:
                            // up for zh-cn and down for en-us. A repeated command for the current
                            // language does not shift it.
                            if (!App.languageflag.ToLower().Equals(datajson.ToLower()))
                            {
                                if (datajson.ToLower().Equals("zh-cn"))
                                {
                                    this.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        this.Top -= 22;
                                    }));
                                }
                                else if (datajson.ToLower().Equals("en-us"))
                                {
                                    this.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        this.Top += 22;
                                    }));
                                }
                            }
                            // Runs even when the language is unchanged, which reloads the same
                            // dictionary.
                            langchange(datajson);
                        }
                        catch (Exception ex)
                        {
                            loggers.loger.Instance.Error(ex.Message);
                        }
                        break;
                    case TransCmdType.CMDTYPE_SET_POSITION:
                        try
                        {
                            string datajson = (string)cmdjson["data"];
                            JObject posjson = JObject.Parse(datajson);
                            Double cleft = System.Convert.ToDouble((string)posjson["left"]);
                            Double ctop  = System.Convert.ToDouble((string)posjson["top"]);
                            MoveMyPostion(cleft, ctop);
                        }
                        catch (Exception ex)
                        {
                            loggers.loger.Instance.Error(ex.Message);
                        }
                        break;
                    case TransCmdType.CMDTYPE_SET_TOPMOST:
                        try
                        {
                            string datajson = (string)cmdjson["data"];
                            // Convert.ToBoolean accepts "true" or "false" in any case, maps null
                            // to false and throws FormatException on any other text.
                            Boolean btopmost = System.Convert.ToBoolean(datajson);
                            if (btopmost)
                            {
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    this.Topmost = true;
                                    // App.topmostflag is stored as well, so the "act" command
                                    // below can restore this setting after its temporary Topmost
                                    // change.
                                    App.topmostflag = true;
                                }));
                            }
                            else
                            {
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    this.Topmost = false;
                                    App.topmostflag = false;
                                }));
                            }
                        }
                        catch (Exception ex)
                        {
                            loggers.loger.Instance.Error(ex.Message);
                        }
                        break;
                    case TransCmdType.CMDTYPE_SET_VISIBLE:
                        try
                        {
                            string datajson = (string)cmdjson["data"];
                            // The comparison is case-sensitive: only "min" hides and only "act"
                            // shows; any other value does nothing.
                            if (datajson.Equals("min"))
                            {
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    this.Hide();
                                }));
                            }
                            else if (datajson.Equals("act"))
                            {
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    try
                                    {
                                        this.Show();
                                        // Setting Topmost to true brings the window above other
                                        // windows, and the next line then restores the stored
                                        // setting.
                                        this.Topmost = true;
                                        this.Topmost = App.topmostflag;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }));
                            }
                        }
                        catch (Exception ex)
                        {
                            loggers.loger.Instance.Error(ex.Message);
                        }
                        break;
                    case TransCmdType.CMDTYPE_EXIT:
                        try
                        {

                            // The command server is stopped first so that no more commands arrive.
                            // The window is hidden at once, and it is really closed only in
                            // IcsCloseDone after the close worker finishes.
                            CmdServer.Instance.stop();
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                this.Hide();

                                // If the close worker is already running, its own completion will
                                // still close the window, so only the waiting UI is shown.
                                if (!icscloseworker.IsBusy)
                                {
                                    icscloseworker.RunWorkerAsync();
                                }
                                sp_switch_off.Visibility = Visibility.Collapsed;
                                sp_switch_waiting.Visibility = Visibility.Visible;
                                btn_ball.Visibility = Visibility.Collapsed;
                                bd_waiting.Visibility = Visibility.Visible;
                            }));
                        }
                        catch (Exception ex)
                        {
                            loggers.loger.Instance.Error(ex.Message);
                        }
                        break;
                }

            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error(ex.Message);
            }

        }
        private void MoveMyPostion(Double pleft, Double ptop)
        {
            // Queued to the UI thread because commands reach this method from the command server's
            // event.
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    double screenWidth = SystemParameters.PrimaryScreenWidth;
                    double screenHeight = SystemParameters.PrimaryScreenHeight;
                    // Places the window 310 to the right of pleft unless that plus its 340 width
                    // would pass the primary screen width; then it goes 340 to the left. Example:
                    // with a 1920-wide screen, pleft 1400 gives 2050 > 1920, so Left = 1060; pleft
                    // 800 gives 1450, so Left = 1110.
                    if ((pleft + 310+340) > screenWidth)
                    {
                        this.Left = (pleft - 340);
                    }
                    else
                    {
                        this.Left = (pleft + 310);
                    }
                    // If ptop plus 785 passes the screen height, the window is pinned 60 above the
                    // bottom. Otherwise its bottom edge is aligned at ptop+702 for zh-cn or
                    // ptop+725 for en-us. Example: screen height 1080, Height 400, ptop 200, zh-cn
                    // gives 985 ≤ 1080, so Top = 200 + 702 − 400 = 502.
                    if ((ptop + 725+ 60) > screenHeight)
                    {
                        this.Top = (screenHeight - 60 - Height);
                    }
                    else
                    {
                        if (App.languageflag.ToLower().Equals("zh-cn"))
                        {
                            this.Top = (ptop + (768-66 - Height));
                        }
                        else if (App.languageflag.ToLower().Equals("en-us"))
                        {
                            this.Top = (ptop + (768 - 43 - Height));
                        }
                    }

                }));
        }
        /// <summary>
        /// The UI is switched to the "on" state (sp_switch_off shown), or back to "off" when
        /// IcsOpenDoWork failed and sharing was not enabled.
        /// </summary>
        void IcsOpenDone(object sender, RunWorkerCompletedEventArgs e)
        {
            // Logged whether the work succeeded or failed; e.Error is non-null only when
            // IcsOpenDoWork rethrew.
            loggers.loger.Instance.Info("Ics Open Done!");
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    bd_waiting.Visibility = Visibility.Collapsed;
                    sp_switch_waiting.Visibility = Visibility.Collapsed;
                    btn_ball.Visibility = Visibility.Visible;
                    (e.Error == null ? sp_switch_off : sp_switch_on).Visibility = Visibility.Visible;
                }));
        }
        //detect
        void IcsOpenDoWork(object sender, DoWorkEventArgs e)
        {
            // Sharing is first turned off on every connection, so the new public/private pair does
            // not collide with a share that is already set up.
            try
            {
                loggers.loger.Instance.Info("Ics Opening");
                NetSharingManager IcsManager = new NetSharingManager();
                INetSharingEveryConnectionCollection conCollection = IcsManager.EnumEveryConnection;
                foreach (INetConnection con in conCollection)
                {
                    INetConnectionProps conProperties = IcsManager.get_NetConnectionProps(con);
                    INetSharingConfiguration config = IcsManager[con];
                    if (config.SharingEnabled)
                    {
                        loggers.loger.Instance.Info(string.Format("Disable {0}",conProperties.Name));
                        config.DisableSharing();
                    }
                }
                String srccard = "";
                String dstcard = "";
                // The combo selections belong to the UI thread. Wait() blocks this worker until
                // the dispatcher has run the lambda, so srccard and dstcard are filled before they
                // are used. With no selection they stay null and no connection name matches.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    srccard = cmb_src.SelectedValue as String;
                    dstcard = cmb_dst.SelectedValue as String;
                })).Wait();
                loggers.loger.Instance.Info(string.Format("Open for:{0} <-> {1}", srccard,dstcard));
                // Enumerated again so the loop sees the connections after sharing was turned off.
                conCollection = IcsManager.EnumEveryConnection;
                foreach (INetConnection con in conCollection)
                {
                    INetConnectionProps conProperties = IcsManager.get_NetConnectionProps(con);
                    INetSharingConfiguration config = IcsManager[con];
                    // Matched by display name; because of the else-if, a connection chosen as both
                    // source and destination only gets public sharing.
                    if (conProperties.Name == srccard)
                    {
                        loggers.loger.Instance.Info(string.Format("Enable src :{0}", srccard));
                        config.EnableSharing(tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC);
                    }
                    else if (conProperties.Name == dstcard)
                    {
                        loggers.loger.Instance.Info(string.Format("Enable dst :{0}", dstcard));
                        config.EnableSharing(tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PRIVATE);
                    }
                }
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error(ex.Message);
                // Rethrown so the BackgroundWorker reports it in e.Error, which IcsOpenDone uses
                // to go back to the off state.
                throw;
            }
        }

        void IcsCloseDone(object sender, RunWorkerCompletedEventArgs e)
        {
            loggers.loger.Instance.Info(string.Format("Ics Close Done!"));
            // Restores the idle "on" panel and button before the window closes.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                bd_waiting.Visibility = Visibility.Collapsed;
                sp_switch_waiting.Visibility = Visibility.Collapsed;
                btn_ball.Visibility = Visibility.Visible;
                sp_switch_on.Visibility = Visibility.Visible;
            }));
            // Closing the window also raises Window_Closed, which calls CmdServer.Instance.stop()
            // again.
            CmdServer.Instance.stop();
            this.Close();
        }
        //closing
        void IcsCloseDoWork(object sender, DoWorkEventArgs e)
        {
            //clear net info
            try
            {
                // Errors are only logged and not rethrown, so IcsCloseDone always goes on to close
                // the window even if turning off sharing failed.
                NetSharingManager IcsManager = new NetSharingManager();
                INetSharingEveryConnectionCollection conCollection = IcsManager.EnumEveryConnection;
                foreach (INetConnection con in conCollection)
                {
                    INetConnectionProps conProperties = IcsManager.get_NetConnectionProps(con);
                    INetSharingConfiguration config = IcsManager[con];

                    if (config.SharingEnabled)
                    {
                        config.DisableSharing();
                        loggers.loger.Instance.Info(string.Format("Disable {0}", conProperties.Name));
                    }
                }
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error(ex.Message);
            }
        }
        private void InitSoft()
        {
            // May run more than once (OnAddClick calls it again), so the flag is reset and all
            // three combo boxes are cleared before they are refilled.
            functionenable = true;
            this.cmb_add.Items.Clear();
            this.cmb_dst.Items.Clear();
            this.cmb_src.Items.Clear();
            tb_warnning.Visibility = Visibility.Collapsed;
            //detect exists apps
            try
            {
                Boolean exists = false;
                Boolean srcexists = false;
                NetSharingManager IcsManager = new NetSharingManager();
                INetSharingEveryConnectionCollection conCollection = IcsManager.EnumEveryConnection;
                // The stored list of destination device names is ';'-separated; RemoveEmptyEntries
                // drops blank pieces, so "A;;B" gives two entries.
                String zapyacard = IniFile.Instance.GetVirtualHost();
                String[] zapyaarray = zapyacard.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (INetConnection con in conCollection)
                {
                    INetConnectionProps conProperties = IcsManager.get_NetConnectionProps(con);
                    INetSharingConfiguration config = IcsManager[con];
                    //add in ui
                    cmb_add.Items.Add(conProperties.Name);
                    // Source candidates are connections with a device name that contains neither
                    // "虚拟" nor "Virtual".
                    if (!string.IsNullOrEmpty(conProperties.DeviceName) && !conProperties.DeviceName.Contains("虚拟") && !conProperties.DeviceName.Contains("Virtual"))
                    {
                        cmb_src.Items.Add(conProperties.Name);
                    }
                    //detect if enable
                    if (conProperties.Status == tagNETCON_STATUS.NCS_CONNECTED
                        && conProperties.MediaType == tagNETCON_MEDIATYPE.NCM_LAN)
                    {
                        if (zapyaarray != null && zapyaarray.Length > 0)
                        {
                            for (int zapyacnt = 0; zapyacnt < zapyaarray.Length; zapyacnt++)
                            {
                                // Stops at the first matching stored name, so a connection is
                                // added to cmb_dst once even if several entries match. Each match
                                // also becomes the selection, so the last matching connection
                                // stays selected.
                                if (conProperties.DeviceName.Contains(zapyaarray[zapyacnt]))
                                {
                                    // exists records that sharing is already enabled on a
                                    // destination connection.
                                    if (config.SharingEnabled)
                                    {
                                        exists = true;
                                    }
                                    cmb_dst.Items.Add(conProperties.Name);
                                    cmb_dst.SelectedValue = conProperties.Name;
                                    break;
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(conProperties.DeviceName) && !conProperties.DeviceName.Contains("虚拟") && !conProperties.DeviceName.Contains("Virtual"))
                        {
                            if (config.SharingEnabled)
                            {
                                srcexists = true;
                            }
                            // Overwritten on every qualifying connection, so the last connected
                            // non-virtual LAN adapter ends up as the selected source.
                            cmb_src.SelectedValue = conProperties.Name;
                        }
                    }
                }
                //ready
                if (cmb_add.Items.Count > 0)
                {
                    // Preselects the first entry so OnAddClick has a value to add.
                    cmb_add.SelectedIndex = 0;
                }
                //open ui
                if (exists)
                {
                    // The switch starts in the "off" panel (sharing active) only when both a
                    // destination and a source already have sharing enabled; otherwise the panels
                    // keep their XAML defaults.
                    if (srcexists)
                    {
                        sp_switch_off.Visibility = Visibility.Visible;
                        sp_switch_on.Visibility = Visibility.Collapsed;
                    }
                }
                //show add ui
                if (cmb_dst.Items.Count <= 0)
                {
                    // With no destination, the add panel is shown, the window grows by 100
                    // (OnAddClick takes this back) and the ball is disabled through
                    // functionenable.
                    warnning_add.Visibility = Visibility.Visible;
                    this.Height += 100;
                    tb_warnning.Visibility = Visibility.Visible;
                    functionenable = false;
                }
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error(ex.Message);
            }
        }
        /// <summary>
        /// Finds the connection whose display name equals addcard and stores its device name
        /// through IniFile.Instance.AddVirtualHost, so the next InitSoft lists it as a destination.
        /// A null addcard matches nothing, so nothing is stored.
        /// </summary>
        private void AddCard(String addcard = "")
        {
            try
            {
                NetSharingManager IcsManager = new NetSharingManager();
                INetSharingEveryConnectionCollection conCollection = IcsManager.EnumEveryConnection;
                foreach (INetConnection con in conCollection)
                {
                    INetConnectionProps conProperties = IcsManager.get_NetConnectionProps(con);
                    INetSharingConfiguration config = IcsManager[con];
                    if (conProperties.Name.Equals(addcard))
                    {
                        IniFile.Instance.AddVirtualHost(conProperties.DeviceName);
                    }
                }
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error(ex.Message);
            }
        }

        private void OnDragMove(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws InvalidOperationException unless the left mouse button is down;
                // that is logged here.
                DragMove();
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error(ex.Message);
            }
        }

        private void OnNoticeClose(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // While sharing is on or an open/close is in progress, a Warn dialog is shown
                // instead of closing the window.
                if (sp_switch_off.Visibility == Visibility.Visible
                    || sp_switch_waiting.Visibility == Visibility.Visible)
                {
                    Warn warn = new Warn();
                    warn.ShowDialog();
                }
                else
                {
                    Close();
                }
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error(ex.Message);
            }
        }

        /// <summary>
        /// Public entry that starts turning off sharing and shows the waiting/closing UI; the
        /// window itself is closed later by IcsCloseDone.
        /// </summary>
        public void CloseWindow()
        {
            try
            {
                //CloseICS
                if (!icscloseworker.IsBusy)
                {
                    icscloseworker.RunWorkerAsync();
                }
                closing.Visibility = Visibility.Visible;
                sp_switch_off.Visibility = Visibility.Collapsed;
                sp_switch_waiting.Visibility = Visibility.Visible;
                btn_ball.Visibility = Visibility.Collapsed;
                bd_waiting.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error(ex.Message);
            }
        }

        private void OnCloseEnter(object sender, MouseEventArgs e)
        {
            //back
            img_close.Source = new BitmapImage(new Uri("resources/raltero_common_title_close_focused.png", UriKind.RelativeOrAbsolute));
        }

        private void OnCloseLeave(object sender, MouseEventArgs e)
        {
            //font
            img_close.Source = new BitmapImage(new Uri("resources/raltero_common_title_close.png", UriKind.RelativeOrAbsolute));
        }

        private void OnBtnMouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                if (functionenable)
                {
                    btn_ball.Source = new BitmapImage(new Uri("resources/SL_BALL_NOTCLICK.png", UriKind.RelativeOrAbsolute));
                }
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error(ex.Message);
            }
        }

        private void OnBtnMouseLeft(object sender, MouseEventArgs e)
        {
            try
            {
                if (functionenable)
                {
                    btn_ball.Source = new BitmapImage(new Uri("resources/SL_BALL_BKG.png", UriKind.RelativeOrAbsolute));
                }
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error(ex.Message);
            }
        }

        private void OnBtnMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (functionenable)
                {
                    btn_ball.Source = new BitmapImage(new Uri("resources/SL_BALL_CLICK.png", UriKind.RelativeOrAbsolute));
                }
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error(ex.Message);
            }
        }

        private void OnBtnClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (functionenable)
                {
                    btn_ball.Source = new BitmapImage(new Uri("resources/SL_BALL_NOTCLICK.png", UriKind.RelativeOrAbsolute));
                    // The idle "on" panel with the "off" panel hidden means sharing is not active,
                    // so a click starts the open worker and switches to the waiting UI. While the
                    // waiting panel is up, neither branch matches and clicks are ignored.
                    if (sp_switch_on.Visibility == Visibility.Visible && sp_switch_off.Visibility == Visibility.Collapsed)
                    {
                        if (!icsopenworker.IsBusy && !icscloseworker.IsBusy)
                        {
                            icsopenworker.RunWorkerAsync();
                            sp_switch_on.Visibility = Visibility.Collapsed;
                            sp_switch_waiting.Visibility = Visibility.Visible;
                            btn_ball.Visibility = Visibility.Collapsed;
                            bd_waiting.Visibility = Visibility.Visible;
                        }
                    }
                    else if (sp_switch_off.Visibility == Visibility.Visible && sp_switch_on.Visibility == Visibility.Collapsed)
                    {
                        Warn warn = new Warn();
                        warn.setTitle((Application.Current.TryFindResource("warntitle_closeics") as String));
                        warn.ShowDialog();
                    }
                }
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error(ex.Message);
            }
        }

        private void OnHelpEnter(object sender, MouseEventArgs e)
        {
            //hand cursor
            this.Cursor = System.Windows.Input.Cursors.Hand;
            img_help.Source = new BitmapImage(new Uri("resources/zapyagirl_focous.png", UriKind.RelativeOrAbsolute));
        }

        private void OnHelpLeave(object sender, MouseEventArgs e)
        {
            //normal cursor
            this.Cursor = System.Windows.Input.Cursors.Arrow;
            this.img_help.Source = new BitmapImage(new Uri("resources/zapyagirl_normal.png", UriKind.RelativeOrAbsolute));
        }
        private void OnHelpClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Help files are looked up in the parent of the current working directory.
                // Example: "C:\App\bin\" is trimmed to "C:\App\bin", the parent is "C:\App" and
                // the zh-cn page is "C:\App\zh-cn\doc_c.html". A directory with no backslash makes
                // Substring throw, which the outer catch logs.
                String workpath = Directory.GetCurrentDirectory().TrimEnd('\\');
                String rightpath = workpath.Substring(0, Directory.GetCurrentDirectory().TrimEnd('\\').LastIndexOf('\\'));
                string helppath = string.Format("{0}\\helper_zh_cn.chm", rightpath);
                try
                {
                    if (App.languageflag.ToLower().Equals("zh-cn"))
                    {
                        helppath = string.Format("{0}\\zh-cn\\doc_c.html", rightpath);
                    }
                    else if (App.languageflag.ToLower().Equals("en-us"))
                    {
                        helppath = string.Format("{0}\\en-us\\doc_e.html", rightpath);
                    }
                }
                catch (Exception ex)
                {
                    loggers.loger.Instance.Error(ex.Message);
                }
                // Opens the page through explorer.exe only when the file exists; otherwise the
                // click does nothing.
                if (File.Exists(helppath))
                    Process.Start("explorer.exe", helppath);
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error(ex.Message);
            }
        }
        private void OnTestClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Toggles between the two languages. langchange has already stored the flag, so
                // the assignment that follows writes the same value again.
                if (App.languageflag.ToLower().Equals("zh-cn"))
                {
                    langchange("en-us");
                    App.languageflag = "en-us";
                }
                else if (App.languageflag.ToLower().Equals("en-us"))
                {
                    langchange("zh-cn");
                    App.languageflag = "zh-cn";
                }
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error(ex.Message);
            }
        }
        private void OnNetWorkEnter(object sender, MouseEventArgs e)
        {
            //hand cursor
            this.Cursor = System.Windows.Input.Cursors.Hand;
            bd_bkg.Background = new SolidColorBrush(Color.FromArgb(255, 88, 119, 244));
        }

        private void OnNetWorkLeave(object sender, MouseEventArgs e)
        {
            //normal cursor
            this.Cursor = System.Windows.Input.Cursors.Arrow;
            bd_bkg.Background = new SolidColorBrush(Color.FromArgb(255, 88, 119, 230));
        }

        private void OnNetWorkClick(object sender, MouseButtonEventArgs e)
        {
            //open net cpl
            try
            {
                // Opens the Windows Network Connections control panel; only a Win32Exception from
                // starting it is caught.
                Process.Start("ncpa.cpl");
            }
            catch (Win32Exception ex)
            {
                loggers.loger.Instance.Error(ex.Message);
            }
        }

        private void MakePosition()
        {
            Double screenWidth = SystemParameters.PrimaryScreenWidth;
            Double screenHeight = SystemParameters.PrimaryScreenHeight;

            // Looks for a top-level window titled "RalteroWindow" of any class and uses the same
            // placement rules as MoveMyPostion, starting from that window's top-left corner. If no
            // such window exists, the window keeps its default position.
            IntPtr windowhandle = FindWindow(null, "RalteroWindow");
            if (windowhandle != IntPtr.Zero)
            {
                Rect wrect = new Rect();
                // The return value is not checked, so if the call fails, wrect keeps its zero
                // fields.
                GetWindowRect(windowhandle, out wrect);

                if ((wrect.Left + 310+340) > screenWidth)
                {
                    this.Left = (wrect.Left - 340);
                }
                else
                {
                    this.Left = (wrect.Left + 310);
                }
                if ((wrect.Top + 725 + 60) > screenHeight)
                {
                    this.Top = (screenHeight - 60 - Height);
                }
                else
                {
                    if (App.languageflag.ToLower().Equals("zh-cn"))
                    {
                        this.Top = (wrect.Top + (768 - 66 - Height));
                    }
                    else if (App.languageflag.ToLower().Equals("en-us"))
                    {
                        this.Top = (wrect.Top + (768 - 43 - Height));
                    }
                }
            }

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Positioned on Loaded rather than in the constructor, so Height is settled before it
            // is used in the placement math.
            MakePosition();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                // Stops the command server however the window was closed.
                CmdServer.Instance.stop();
            }
            catch (Exception ex)
            {
                loggers.loger.Instance.Error(ex.Message);
            }
        }

        private void OnAddClick(object sender, RoutedEventArgs e)
        {
            String addcard = this.cmb_add.SelectedValue as String;
            // The 100 that InitSoft added for the warning is taken back before InitSoft runs
            // again. If there is still no destination, InitSoft shows the warning and adds the 100
            // once more.
            this.warnning_add.Visibility = Visibility.Collapsed;
            this.Height -= 100;
            // AddCard must run before InitSoft so the refilled destination list already includes
            // the newly stored device.
            AddCard(addcard);
            InitSoft();
        }
    }
}
