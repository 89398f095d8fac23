/*
 * Sends a text string to another window by its title through WM_COPYDATA, and defines the
 * COPYDATASTRUCT layout MainWindow uses to read incoming messages. The static SendMessage does all
 * the work and needs no instance; the lazy Instance only creates and returns an empty object.
 */
using System.Runtime.InteropServices;
using System;
using System.Text;

namespace RalteroAdaptor
{
    class ProcessMessageHelper
    {
        /// <summary>
        /// 0x004A is the Win32 WM_COPYDATA message number, used both for sending here and for
        /// matching in MainWindow.WndProc.
        /// </summary>
        public const int WM_COPYDATA = 0x004A;

        #region 定义
        [StructLayout(LayoutKind.Sequential)]
        public struct CopyDataStruct
        {
            public IntPtr dwData;
            public int cbData;
            /// <summary>
            /// Marshaled as a pointer to an ANSI, zero-terminated string, so text the system code
            /// page cannot represent is not carried faithfully.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }

        #endregion

        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage
        (
         IntPtr hWnd, // handle to destination window 
         int Msg, // message 以WM_开头的Windows系统定义的消息或用户定义的消息 
         int wParam, // first message parameter 
         ref CopyDataStruct lParam // second message parameter 
        );

        /// <summary>
        /// 禁止实例化
        /// </summary>
        private ProcessMessageHelper()
        { }

        private static ProcessMessageHelper instance;
        public static ProcessMessageHelper Instance
        {
            get
            {
                if (instance == null)
                {
                    ProcessMessageHelper.CreateInstance();
                }
                return instance;
            }
        }

        public static void CreateInstance()
        {
            instance = new ProcessMessageHelper();
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="windowName">接受方的标题</param>
        /// <param name="strMsg">要发送的字符串</param>
        /// <returns></returns>
        public static int SendMessage(string windowName, string strMsg)
        {
            int result = -1;

            if (strMsg == null) return result;

            //查找主窗体 
            IntPtr hSendWnd = FindWindow(null, windowName);

            // FindWindow with a null class name matches by title only; if no window matches, -1 is
            // returned and nothing is sent.
            if (hSendWnd != IntPtr.Zero)
            {
                #region 处理消息
                CopyDataStruct copyDataStruct;

                //各种处理 
                copyDataStruct.dwData = IntPtr.Zero;

                //文本 
                copyDataStruct.lpData = strMsg;
                // Byte count in the default ANSI encoding plus one for the terminating zero. "abc"
                // gives 3 + 1 = 4.
                copyDataStruct.cbData = Encoding.Default.GetBytes(strMsg).Length + 1;
                #endregion

                int processID = 0;

                // SendMessage blocks until the receiving window has processed the message and
                // returns that window's result.
                result = SendMessage(hSendWnd, WM_COPYDATA, processID, ref copyDataStruct);
            }
            return result;
        }
    }
}
