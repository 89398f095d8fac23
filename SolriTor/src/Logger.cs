/*
 * Writes timestamped, level-tagged lines to a UTF-8 log file in the folder of the entry assembly,
 * through one process-wide singleton. The private constructor picks the file name, deletes the
 * file once it exceeds 512 KB, opens an appending writer and records a header with the OS and
 * processor width. Each level method checks its bit in the mask, takes the calling method's name
 * from the stack and passes the line to Flush. Flush adds the date, the time and the thread id,
 * then writes under a lock. If opening the file fails, the writer stays null and every logging
 * call does nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace SolriTor
    {
    public class Logger
        {
        /// <summary>
        /// The values are distinct bits so they can be OR-ed into one mask. None is zero, so a mask
        /// of None fails every level check.
        /// </summary>
        private enum LogLevel : byte
            {
            None = 0,
            Error = 1,
            Warn = 2,
            Info = 4,
            Debug = 8,
            }

        private LogLevel level { get; set; }

        /// <summary>
        /// This field starts as the location of the entry assembly, or of this assembly when
        /// GetEntryAssembly returns null. The constructor then overwrites it with the full path of
        /// the log file.
        /// </summary>
        private string path = (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(Logger).Assembly).Location;

        /// <summary>
        /// Built by static initialization, so the private constructor runs once, and every caller
        /// shares the same writer and lock through Instance.
        /// </summary>
        private static readonly Logger instance = new Logger();

        public static Logger Instance
            {
            get
                {
                return instance;
                }
            }

        /// <summary>
        /// This field is null when the file could not be opened. Flush checks for null, so logging
        /// then silently becomes a no-op.
        /// </summary>
        private StreamWriter fd;

        private Logger()
            {
            // All four bits are set, and level is assigned only here, so messages at every level
            // are written.
            level = LogLevel.Error | LogLevel.Warn | LogLevel.Info | LogLevel.Debug;
            string foldername = path;
            // Cuts the path at the last directory separator, e.g. C:\App\SolriTor.exe gives C:\App.
            int pos = foldername.LastIndexOf(Path.DirectorySeparatorChar);
            foldername = foldername.Substring(0, pos);

            if (!Directory.Exists(foldername))
                {
                Directory.CreateDirectory(foldername);
                }

            // The check is case-sensitive on the full assembly path. Any host whose path lacks
            // this exact name writes to the alternate log file instead.
            if (path.Contains("SolriTor.exe"))
                {
                path = foldername + "\\solritor.log";
                }
            else
                {
                path = foldername + "\\zapyaclient.log";
                }

            try
                {
                FileInfo info;
                try
                    {
                    info = new FileInfo(path);
                    // Above 524,288 bytes the old log is deleted, so the appending writer starts a
                    // fresh file. A missing file makes Length throw, and the empty catch ignores
                    // that.
                    if (info.Length > 512 * 1024)
                        {
                        File.Delete(path);
                        }
                    }
                catch (Exception)
                    {
                    }
                fd = new StreamWriter(path, true, Encoding.UTF8);
                Info("------------- New log started Version: 20150123-----------------");
                Info("OS: " + System.Environment.OSVersion.ToString());
                // The WMI result is compared as a string. Only "64" gives x64; anything else,
                // including the empty string returned on failure, is logged as x86.
                string arch = Distinguish64or32System();
                string Architecture = "x86";
                if (arch == "64")
                    Architecture = "x64";
                Info("Arch: " + Architecture);
                }
            catch (System.Exception)
                {
                fd = null;
                }
            }

        /// <summary>
        /// Runs a WMI query for Win32_Processor on the local machine and returns the AddressWidth
        /// of the last processor enumerated. It returns an empty string when there are no results
        /// or when any step throws.
        /// </summary>
        public static string Distinguish64or32System()
            {
            try
                {
                string addressWidth = string.Empty;
                System.Management.ConnectionOptions mConnOption = new System.Management.ConnectionOptions();
                System.Management.ManagementScope mMs = new System.Management.ManagementScope(@"\\" + "localhost", mConnOption);
                System.Management.ObjectQuery mQuery = new System.Management.ObjectQuery("select AddressWidth from Win32_Processor");
                System.Management.ManagementObjectSearcher mSearcher = new System.Management.ManagementObjectSearcher(mMs, mQuery);
                System.Management.ManagementObjectCollection mObjectCollection = mSearcher.Get();
                foreach (System.Management.ManagementObject mObject in mObjectCollection)
                    {
                    addressWidth = mObject["AddressWidth"].ToString();
                    }
                return addressWidth;
                }
            catch (System.Exception ex)
                {
                Console.WriteLine(ex.ToString());
                return string.Empty;
                }
            }

        public void Error(string msg)
            {
            if ((this.level & LogLevel.Error) != 0)
                {
                // Frame 1 is the method that called Error, so a call from a method named Start
                // produces "[E]: [Start] msg". Warn, Info and Debug tag their lines the same way.
                StackFrame frame = new StackFrame(1, true);
                string logMsg = string.Format("[E]: [{0}] {1}",
                    frame.GetMethod().Name, msg);
                this.Flush(logMsg);
                }
            }

        public void Warn(string msg)
            {
            if ((this.level & LogLevel.Warn) != 0)
                {
                StackFrame frame = new StackFrame(1, true);
                string logMsg = string.Format("[W]: [{0}] {1}",
                    frame.GetMethod().Name, msg);
                this.Flush(logMsg);
                }
            }

        public void Info(string msg)
            {
            if ((this.level & LogLevel.Info) != 0)
                {
                StackFrame frame = new StackFrame(1, true);
                string logMsg = string.Format("[I]: [{0}] {1}",
                    frame.GetMethod().Name, msg);
                this.Flush(logMsg);
                }
            }

        public void Debug(string msg)
            {
            if ((this.level & LogLevel.Debug) != 0)
                {
                StackFrame frame = new StackFrame(1, true);
                string logMsg = string.Format("[D]: [{0}] {1}",
                    frame.GetMethod().Name, msg);
                this.Flush(logMsg);
                }
            }

        private void Flush(string msg)
            {
            string dateTime = DateTime.Now.ToString("HH:mm:ss");
            string date = DateTime.Now.ToString("yy/MM/dd");
            string tid = Thread.CurrentThread.ManagedThreadId.ToString();
            // The prefix has the form "yy/MM/dd HH:mm:ss [threadId] ", followed by the level tag
            // and the message.
            string new_msg = string.Format("{0} {1} [{2}] ", date, dateTime, tid) + msg;
            // The lock serializes writers across threads and keeps the null check and the write
            // together. Flushing after every line empties the buffer into the file, so each entry
            // is written out immediately.
            lock (this)
                {
                if (fd != null)
                    {
                    fd.WriteLine(new_msg);
                    fd.Flush();
                    }
                }
            }
        }
    }
