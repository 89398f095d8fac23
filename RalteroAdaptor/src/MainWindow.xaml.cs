/*
 * Relays messages between outside processes and the Raltero application. WM_COPYDATA strings
 * arrive in WndProc on the UI thread, which turns recognized words into tasks on m_taskqueue. A
 * worker thread started in the constructor polls that queue every 200 ms and handles one task per
 * pass. Share notifications collect file paths into m_filenames and then either message a running
 * Raltero or launch it. A later file request from Raltero gets one reply per existing file, and an
 * operation-over message empties the list. Replies find Raltero by window title through
 * ProcessMessageHelper, and the install path comes from RegManager.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;

namespace RalteroAdaptor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region win api define

        /// <summary>
        /// Read together with GWL_EXSTYLE in Window_Loaded, so one flag can be added without losing
        /// the styles already set.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        public static extern IntPtr GetWindowLong(IntPtr hWnd, int nIndex);

        /// <summary>
        /// The 64-bit entry point; callers go through the public SetWindowLong wrapper, which picks
        /// this one or the 32-bit entry below by pointer size.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr", SetLastError = true)]
        private static extern IntPtr IntSetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
        private static extern int IntSetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Used to zero the thread's last-error value before a set call, so that a later
        /// GetLastWin32Error reflects only that call.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetLastError")]
        public static extern void SetLastError(int dwErrorCode);

        public enum GetWindowLongFields
        {
            /// <summary>
            /// -20 is the Win32 index that selects the extended window style.
            /// </summary>
            GWL_EXSTYLE = (-20)
        }

        [Flags]
        public enum ExtendedWindowStyles
        {
            /// <summary>
            /// A window with this extended style is a tool window, which Windows leaves off the
            /// taskbar.
            /// </summary>
            WS_EX_TOOLWINDOW = 0x00000080,
        }
        #endregion

        public MainWindow()
        {
            InitializeComponent();

            // Needs Logers.CreateInstance to have run already; App's Startup handler does this.
            Logers.Instance.Info(String.Format("New Adaptor Start!"));
            //清除之前操作
            lock (m_obj_task)
            {
                m_taskqueue.Clear();
            }
            //清除命令
            lock (m_obj_filenames)
            {
                m_filenames.Clear();
            }
            // The thread loops forever polling the queue; it is the only consumer of m_taskqueue.
            m_taskthread = new System.Threading.Thread(new ThreadStart(this.TaskForListenning));
            m_taskthread.Start();
        }
        /// <summary>
        /// Serves three roles: the prefix of incoming share notifications, the message sent to a
        /// running Raltero, and the command-line argument when Raltero is started.
        /// </summary>
        private static string m_communication_sharing = "CreateQrcode";
        private static string m_raltero_req_filenames = "req_filenames";
        private static string m_raltero_rsp_filenames = "rsp_filenames";
        private static string m_raltero_opt_over = "raltero_opt_over";//上次会话结束

        /// <summary>
        /// File paths of the current share batch, guarded by m_obj_filenames. The worker adds and
        /// sends them, while WndProc and Window_Loaded clear them on the UI thread.
        /// </summary>
        private List<string> m_filenames = new List<string>();
        /// <summary>
        /// Guarded by m_obj_task; WndProc enqueues on the UI thread and TaskForListenning dequeues
        /// on the worker thread.
        /// </summary>
        private Queue<st_task> m_taskqueue = new Queue<st_task>();

        private Thread m_taskthread;
        /// <summary>
        /// Ticks (100 ns units) of the notification that opened the current batch. It starts at 0
        /// (year 1), so the first notification always opens a new batch.
        /// </summary>
        private long m_curtimestamp;
        /// <summary>
        /// Window title FindWindow matches when sending replies; the process name below is a
        /// separate value used only to check whether Raltero runs.
        /// </summary>
        private static string m_windowname_raltero = "RalteroWindow";
        private static string m_procname_raltero = "Raltero";

        private static readonly object m_obj_task = new object();
        private static readonly object m_obj_filenames = new object();

        enum st_type
        {
            em_req_for_filenames,
            em_opt_over,
            em_notify_sharing,
        }

        /// <summary>
        /// stt_data is filled only for share notifications. stt_timestamp is in DateTime ticks:
        /// taken from the message for shares and from DateTime.Now for the other kinds.
        /// </summary>
        struct st_task
        {
            public st_type stt_type { get; set; }
            public string stt_data { get; set; }
            public long stt_timestamp { get; set; }
        }
        private void TaskForListenning()
        {
            while (true)
            {
                // The lock is held while the whole task runs, including SendMessage calls and the
                // 200 ms pause after a launch. An enqueue from WndProc waits until the task ends.
                lock (m_obj_task)
                {
                    try
                    {
       
                        // At most one task per pass, followed by a 200 ms sleep, so a backlog
                        // drains at roughly five tasks per second.
                        if (m_taskqueue.Count > 0)
                        {
                            st_task tmpst = m_taskqueue.Dequeue();

                            switch (tmpst.stt_type)
                            {
                                case st_type.em_req_for_filenames:
                                    {
                                       
                                        lock (m_obj_filenames)
                                        {
                                            foreach (string tmpfilename in m_filenames)
                                            {
                                                // Empty entries and paths that no longer exist on
                                                // disk are left out of the replies.
                                                if (!tmpfilename.Equals("") && File.Exists(tmpfilename))
                                                {
                                                    // The prefix counts all list entries, not only those
                                                    // sent. With three entries and a file "C:\a.txt" the
                                                    // message is "03_rsp_filenames_C:\a.txt".
                                                    string tmpsendpath = String.Format("{2:D2}_{0}_{1}", m_raltero_rsp_filenames,
                                                        tmpfilename,
                                                        m_filenames.Count);
                                                    ProcessMessageHelper.SendMessage(m_windowname_raltero, tmpsendpath);
                                                    Logers.Instance.Info(String.Format("FileRequest: file -> {0}", tmpsendpath));
                                                }
                                            }
                                        }
                                        // Logs the list size, which can be larger than the number
                                        // of replies actually sent.
                                        Logers.Instance.Info(String.Format("FileRequest: num -> {0}", m_filenames.Count));
                                        break;
                                    }
                                case st_type.em_opt_over:
                                    {
                                        //清除原来的请求文件记录
                                        lock (m_obj_filenames)
                                        {
                                            // WndProc has already cleared the list when it queued
                                            // this task; clearing again here also drops any path
                                            // the worker added in between.
                                            m_filenames.Clear();
                                        }
                                        Logers.Instance.Info(String.Format("Opration Over!"));
                                        break;
                                    }
                                case st_type.em_notify_sharing:
                                    {
                                        string filename = tmpst.stt_data;
                                        DateTime requesttime = new DateTime(tmpst.stt_timestamp);
                                        DateTime batchtime = new DateTime(m_curtimestamp);//timeStamp对应 时间
                                        // A notification more than 60 seconds after the one that
                                        // opened the batch starts a new batch. Batch opened at 0
                                        // s, a file at 30 s joins it, a file at 70 s clears the
                                        // list and opens a new batch at 70 s.
                                        if (requesttime - batchtime > new TimeSpan(0, 0, 0, 60))
                                        {
                                            m_curtimestamp = tmpst.stt_timestamp;
                                            lock (m_obj_filenames)
                                            {
                                                m_filenames.Clear();
                                            }
                                        }

                                        lock (m_obj_filenames)
                                        {
                                            // The path is appended even if it is already present,
                                            // so duplicates in a batch produce duplicate replies.
                                            m_filenames.Add(filename);
                                        }
                                        //check Raltero is running !
                                        bool IsRunning = CheckIsProcessRunningByProcessName(m_procname_raltero);
                                        // A running Raltero is only told to share. Otherwise Raltero
                                        // is started with the same word as its argument.
                                        if (IsRunning)
                                        {
                                            // The returned value is ignored; if no window with
                                            // Raltero's title exists, SendMessage returns -1 and
                                            // nothing is sent.
                                            ProcessMessageHelper.SendMessage(m_windowname_raltero, m_communication_sharing);
                                            Logers.Instance.Info(String.Format("Raltero is Running : notify -> {0}", m_communication_sharing));
                                        }
                                        else
                                        {
                                            //exe start
                                            string tmppath = RegManager.Instance.GetRalteroInstallPath().TrimEnd('\\');
                                            // Built only for the log line below; StartRaltero
                                            // receives the executable path and argument
                                            // separately.
                                            string tmpcmdline = String.Format("\"{0}\\Raltero.exe\" {1}", tmppath, m_communication_sharing);

                                            StartRaltero(String.Format("{0}\\Raltero.exe", tmppath), m_communication_sharing);
                                            // This pause happens while m_obj_task is still held.
                                            Thread.Sleep(200);
                                            Logers.Instance.Info(String.Format("Raltero is not Running : start -> {0}", tmpcmdline));
                                        }
                                        break;
                                    }
                                default:
                                    {
                                        Logers.Instance.Info(String.Format("Unkown req -> {0}", tmpst.stt_type.ToString()));
                                    }
                                    break;
                            }

                        }
                    }
                    catch (Exception e)
                    {
                        // The task was already dequeued, so a failing task is logged at Debug
                        // level and dropped while the loop goes on.
                        Logers.Instance.Debug(String.Format("task work exception : {0}", e.Message));
                    }
                }
                // The sleep is outside the lock, giving WndProc a window to enqueue between
                // passes.
                System.Threading.Thread.Sleep(200);
            }
        }



        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
                //清除命令
        lock (m_obj_filenames)
        {
            // Runs on the UI thread under the same lock the worker uses for the list.
            m_filenames.Clear();
        }
            WindowInteropHelper wndHelper = new WindowInteropHelper(this);

            // The handle exists once the window is loaded; the style is read as an int, which
            // keeps only the low 32 bits on 64-bit processes.
            int exStyle = (int)GetWindowLong(wndHelper.Handle, (int)GetWindowLongFields.GWL_EXSTYLE);

            exStyle |= (int)ExtendedWindowStyles.WS_EX_TOOLWINDOW;
            // Goes through the wrapper below, which throws Win32Exception only when the call
            // returns zero and reports an error.
            SetWindowLong(wndHelper.Handle, (int)GetWindowLongFields.GWL_EXSTYLE, (IntPtr)exStyle);

            (PresentationSource.FromVisual(this) as HwndSource).AddHook(WndProc);
        }
        #region 处理端口传来的消息
        /// <summary>
        /// Runs on the UI thread for every window message; only WM_COPYDATA is examined, and
        /// handled is never set, so WPF still processes each message.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                if (msg == ProcessMessageHelper.WM_COPYDATA)//Received
                {

                    // lpData is read as an ANSI, zero-terminated string, the same layout
                    // ProcessMessageHelper uses when sending.
                    ProcessMessageHelper.CopyDataStruct myStruct =
                        (ProcessMessageHelper.CopyDataStruct)
                        Marshal.PtrToStructure(lParam, typeof(ProcessMessageHelper.CopyDataStruct));
                    string strData = myStruct.lpData;
                    // Requires an exact, case-sensitive match with "req_filenames".
                    if (strData.Equals(m_raltero_req_filenames))
                    {
                        st_task tmptask = new st_task();
                        tmptask.stt_type = st_type.em_req_for_filenames;
                        tmptask.stt_timestamp = DateTime.Now.Ticks;
                        lock (m_obj_task)
                        {
                            m_taskqueue.Enqueue(tmptask);
                        }
                        Logers.Instance.Info(String.Format("task add -> {0}", m_raltero_req_filenames));
                    }
                    else if (strData.Equals(m_raltero_opt_over))
                    {
                        // The list is cleared here right away, before the worker runs the queued
                        // task.
                        lock (m_obj_filenames)
                        {
                            m_filenames.Clear();
                        }
                        st_task tmptask = new st_task();
                        tmptask.stt_type = st_type.em_opt_over;
                        tmptask.stt_timestamp = DateTime.Now.Ticks;//unit:100ns
                        lock (m_obj_task)
                        {
                            m_taskqueue.Enqueue(tmptask);
                        }
                        Logers.Instance.Info(String.Format("task add -> {0}", m_raltero_opt_over));
                    }
                    else if (strData.Length > m_communication_sharing.Length && strData.Substring(0, m_communication_sharing.Length).Equals(m_communication_sharing))
                    {
                        // Expected form "CreateQrcode|<path>|<ticks>". For
                        // "CreateQrcode|C:\a.txt|100", stt_data is "C:\a.txt" and the timestamp is
                        // 100 ticks; missing parts throw and the catch below logs them.
                        st_task tmptask = new st_task();
                        tmptask.stt_type = st_type.em_notify_sharing;
                        tmptask.stt_data = strData.Split('|')[1];
                        string str_ticks = strData.Split('|')[2];
                        // The tick text is parsed as a double and then cast to long, so it may
                        // also carry a fraction or exponent.
                        tmptask.stt_timestamp = (long)System.Convert.ToDouble(str_ticks);
                        lock (m_obj_task)
                        {
                            m_taskqueue.Enqueue(tmptask);
                        }
                        Logers.Instance.Info(String.Format("task add -> {0}", m_communication_sharing ));
                    }
                }
            }
            catch (Exception ex)
            {
                Logers.Instance.Error(String.Format("Exception for get msg -> {0}", ex.Message));
            }

            // Returns the window handle as the message result for every message.
            return hwnd;
        }
        #endregion
        //check process is Running
        private bool CheckIsProcessRunningByProcessName(string processname)
        {
            try
            {
                Process mCurProc = Process.GetCurrentProcess();
                // Matches by process name without the ".exe" extension; any count above zero
                // counts as running.
                Process[] currentProcs = Process.GetProcessesByName(processname);
                Logers.Instance.Info(String.Format("Process {0} running num -> {1}", processname, currentProcs.Length));
                if (currentProcs.Length > 0)
                {
                    return true;
                }

            }
            catch (Exception ex)
            {
                Logers.Instance.Error(String.Format("Exception for check process running -> {0}", ex.Message));
            }
            // False when no process matched and also when the lookup threw.
            return false;
        }
        /// <summary>
        /// Launches the executable directly, not through the shell, with the Raltero install folder
        /// as working directory; disposing the Process object afterwards does not end the started
        /// program.
        /// </summary>
        private static void StartRaltero(string exePath, string args)
        {
            try
            {
                Process pro = new Process();
                pro.StartInfo.FileName = exePath;
                // The install path is read from the registry again here, a second lookup beside
                // the one the caller used to build exePath.
                pro.StartInfo.WorkingDirectory = RegManager.Instance.GetRalteroInstallPath();
                pro.StartInfo.Arguments = args;
                pro.StartInfo.UseShellExecute = false;
                pro.Start();
                pro.Dispose();
            }
            catch (Exception ex)
            {
                Logers.Instance.Error(String.Format("Exception for Invoke commond -> {0}", ex.Message));
            }
        }
        /// <summary>
        /// Runs "cmd.exe /c &lt;cmdArgs&gt;" with no window and redirected streams in the Raltero
        /// install folder, then releases the Process object without waiting for the command to
        /// finish.
        /// </summary>
        public static void InvokeCmd(string cmdArgs, Action<string> pRefreshResult = null)
        {
            try
            {
                Process pro = new Process();
                pro.StartInfo.FileName = "cmd.exe";
                pro.StartInfo.WorkingDirectory = RegManager.Instance.GetRalteroInstallPath();
                pro.StartInfo.Arguments = string.Format("/c {0}", cmdArgs);
                pro.StartInfo.UseShellExecute = false;
                pro.StartInfo.RedirectStandardInput = true;
                pro.StartInfo.RedirectStandardOutput = true;
                pro.StartInfo.RedirectStandardError = true;
                pro.StartInfo.CreateNoWindow = true;
                pro.Start();
                pro.Dispose();
                pro.Close();
            }
            catch (Exception ex)
            {
                Logers.Instance.Error(String.Format("Exception for Invoke commond -> {0}", ex.Message));
            }
        }


        // This helper static method is required because the 32-bit version of user32.dll does not contain this API
        // (on any versions of Windows), so linking the method will fail at run-time. The bridge dispatches the request
        // to the correct function (SetWindowLong in 32-bit mode and SetWindowLongPtr in 64-bit mode)
        public static IntPtr SetWindowLong(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
        {
            int error = 0;
            IntPtr result = IntPtr.Zero;
            // Win32 SetWindowLong doesn't clear error on success
            SetLastError(0);

            // An IntPtr size of 4 means a 32-bit process, where only SetWindowLong is used and the
            // new value is cut to 32 bits.
            if (IntPtr.Size == 4)
            {
                // use SetWindowLong
                Int32 tempResult = IntSetWindowLong(hWnd, nIndex, IntPtrToInt32(dwNewLong));
                error = Marshal.GetLastWin32Error();
                result = new IntPtr(tempResult);
            }
            else
            {
                // use SetWindowLongPtr
                result = IntSetWindowLongPtr(hWnd, nIndex, dwNewLong);
                error = Marshal.GetLastWin32Error();
            }

            // A zero result alone is not an error, because the previous style value may itself be
            // zero; only zero together with a nonzero last error throws.
            if ((result == IntPtr.Zero) && (error != 0))
            {
                throw new System.ComponentModel.Win32Exception(error);
            }

            return result;
        }

        private static int IntPtrToInt32(IntPtr intPtr)
        {
            // Keeps the low 32 bits without an overflow check: 0x1_0000_0080 becomes 0x80, and
            // values above int.MaxValue turn negative.
            return unchecked((int)intPtr.ToInt64());
        }
    }
}
