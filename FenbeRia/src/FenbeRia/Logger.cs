/*
 * Writes timestamped, level-filtered log lines to a single UTF-8 file under the user's local
 * application data folder, through one shared instance that Create builds and Destroy closes. The
 * constructor reads the development-mode flag to choose which levels pass, then opens the file for
 * appending and writes a session header. Error, Warn, Info and Debug each tag the message with the
 * caller's method name and pass it to Flush, which adds date, time and thread id under a lock.
 * GetLatestLog rereads the file while it stays open for writing.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace FenbeRia
{
    public class Logger
    {
        /// <summary>
        /// Bit flags combined with OR, so that each level check is a mask test against the enabled
        /// set.
        /// </summary>
        enum LogLevel : byte
        {
            None = 0x00,
            Error = 0x01,
            Warn = 0x02,
            Info = 0x04,
            Debug = 0x08,
        };

        /// <summary>
        /// Holds a set of flags, not a threshold: release mode stores 0x07 and development mode
        /// stores 0x0F.
        /// </summary>
        LogLevel level { get; set; } = LogLevel.Info;
        private StreamWriter fd = null;
        string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);

        bool running = true;
        /// <summary>
        /// Stays null until Create runs, so Instance returns null before that call.
        /// </summary>
        static Logger instance = null;

        private Logger()
        {
            // The development-mode check below needs the settings instance, so it is created here
            // if absent.
            if (IniFile.Instance == null)
            {
                IniFile.CreateInstance();
            }

            int bufferSize = 1024; // 1KB

            if (IniFile.Instance.IsDevelopMode())
            {
                this.level = LogLevel.Debug | LogLevel.Warn | LogLevel.Info | LogLevel.Error;
                bufferSize = 1024; // 1KB
            }
            else
            {
                this.level = LogLevel.Warn | LogLevel.Info | LogLevel.Error;
                bufferSize = 512; // 512B
            }

            // Two nested subfolders are created one level at a time before the file name is added.
            path += @"\DewMobile";
            if (!Directory.Exists(path)) {
                Directory.CreateDirectory(path);
            }

            path += $@"\Raltero";
            if (!Directory.Exists(path)) {
                Directory.CreateDirectory(path);
            }
            path += $@"\raltero.log";
            
            try
            {
                // Check file size: start a new log file if the size reaches 1MB
                try
                {
                    FileInfo info = new FileInfo(path);
                    // 1024 * 1024 is 1,048,576 bytes, so a 1,048,577-byte file is deleted and the
                    // append below starts a fresh one.
                    if (info.Length > 1024 * 1024)
                    {
                        File.Delete(path);
                    }
                }
                catch (Exception ex) { }

                // The second argument opens the file in append mode, so earlier sessions stay
                // until the size limit removes the file.
                fd = new StreamWriter(path, true, Encoding.UTF8, bufferSize);
                fd.WriteLine("------------------------------");
                fd.WriteLine("New log started.");
                fd.Flush();
                // These calls already work because fd was set just above.
                Info("OS: " + Environment.OSVersion.ToString());
                Info("Arch: " + Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")?.ToString());
                Info("Version: " + VersionUtil.DevVerName);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                // With fd null, every later Flush skips writing, so logging stops without
                // throwing.
                fd = null;
            }
        }

        public static void Create()
        {
            // Each call replaces the shared instance and opens the file again.
            instance = new Logger();
        }

        public static Logger Instance
        {
            get
            {
                return instance;
            }
        }

        public static void Destroy()
        {
            lock (instance)
            {
                if (instance.fd != null)
                {
                    instance.fd.Flush();
                    instance.fd.Close();
                    instance.fd = null;
                }
            }
        }

        public string Path
        {
            get { return path; }
        }

        public string GetLatestLog()
        {
            String str = null, line;
            try
            {
                // Let other apps be able to also write to log at the same time.
                System.IO.FileStream fileStream = new System.IO.FileStream(Logger.Instance.Path,
                                                                           System.IO.FileMode.Open, System.IO.FileAccess.Read,
                                                                           System.IO.FileShare.ReadWrite); 
                System.IO.StreamReader file;
                file = new System.IO.StreamReader(fileStream);
                int i = 0;
                while((line = file.ReadLine()) != null)
                {
                    // The marker must match the whole line exactly; any text sharing that line is
                    // not counted.
                    if (line == "New log started.")
                    {
                        i++;
                        if (i >= 2)
                        {   // Only keep the latest session, for saving screen space
                            // At the second and each later marker, text before the last marker
                            // already collected is dropped, and then the current marker line is
                            // appended.
                            str = str.Substring(str.LastIndexOf("New log started."+"\n"));
                        }
                    }
                    str += line;
                    str += "\n";
                }
            } catch
            {
                ;
            }
            return str;
        }

        public void Error(string msg)
        {
            if ((this.level & LogLevel.Error) == LogLevel.Error)
            {
                // Frame 1 is the method that called this one, so its name is placed in the entry.
                StackFrame frame = new StackFrame(1, true);
                var entry = $"[E]: [{frame.GetMethod().Name}] {msg}";
                // The true argument makes Flush write errors to disk at once, even in release
                // mode.
                Flush(entry, true);
            }
        }

        public void Warn(string msg)
        {
            if ((this.level & LogLevel.Warn) == LogLevel.Warn)
            {
                StackFrame frame = new StackFrame(1, true);
                var entry = $"[W]: [{frame.GetMethod().Name}] {msg}";
                Flush(entry);
            }
        }

        public void Info(string msg)
        {
            if ((this.level & LogLevel.Info) == LogLevel.Info)
            {
                StackFrame frame = new StackFrame(1, true);
                var entry = $"[I]: [{frame.GetMethod().Name}] {msg}";
                Flush(entry);
            }
        }

        public void Debug(string msg)
        {
            if ((this.level & LogLevel.Debug) == LogLevel.Debug)
            {
                StackFrame frame = new StackFrame(1, true);
                var entry = $"[D]: [{frame.GetMethod().Name}] {msg}";
                Flush(entry);
            }
        }

        void Flush(string msg, bool error = false)
        {
            string time = DateTime.Now.ToString("HH:mm:ss.fff");
            string date = DateTime.Now.ToString("yy/MM/dd");
            string threadID = Thread.CurrentThread.ManagedThreadId.ToString();
            string threadName = Thread.CurrentThread.Name;
            string strToWrite = $"{date} {time} [{threadID}] " + msg;
            
            // The lock keeps whole lines from different threads from interleaving in the shared
            // writer.
            lock (this)
            {
                if (fd != null)
                {
                    fd.WriteLine(strToWrite);
                    // In release mode, non-error lines stay in the writer's 512-byte buffer until
                    // it fills, a later error arrives, or Destroy runs.
                    if (error || (level & LogLevel.Debug) == LogLevel.Debug)
                    {
                        fd.Flush();
                    }

                    if ((level & LogLevel.Debug) == LogLevel.Debug)
                    {
                        System.Console.WriteLine(strToWrite);
                    }
                }
            }
        }
    }
}
