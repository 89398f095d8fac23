/*
 * Provides one process-wide text logger. CreateInstance must run before Instance is read, because
 * Instance only returns what CreateInstance stored. The constructor picks the log folder, resets
 * the file when needed and appends a start marker. Each Debug, Info, Warn, Error or Alert call
 * tags the message with the caller's file, method, line and column. WriteLog then repeats the
 * reset check, stamps the line with date, time and level, echoes it to the console and appends it
 * to the file. A null m_StreamWriter switches all writing off.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;

namespace RalteroAdaptor
{
    /// <summary>
    /// Writes one log file named RalteroAdaptor.log. Each entry opens, appends, flushes and disposes
    /// its own writer, so the file is not held open between entries.
    /// </summary>
    class Logers
    {
        private static string m_LogName = "RalteroAdaptor";
        /// <summary>
        /// 2 * 1024 * 1024 = 2,097,152 bytes; a file larger than this is deleted and recreated
        /// empty before the next write.
        /// </summary>
        private static long MAX_LOG_LENGTH = 2 * 1024 * 1024;
        /// <summary>
        /// Appended once per constructed instance, so it separates runs that share the same file.
        /// </summary>
        private static string m_newlogstart = "            ------------    Start New    ------------            ";

        /// <summary>
        /// 日志文件完整路径
        /// </summary>
        string standpath { get; set; }
        /// <summary>
        /// Full file name, "&lt;folder&gt;\RalteroAdaptor.log"; set once in the constructor and
        /// read again by WriteLog for every entry.
        /// </summary>
        public string Path { get; private set; }
        /// <summary>
        /// Stays null until CreateInstance runs; App's Startup handler calls it before anything
        /// else.
        /// </summary>
        static Logers instance = null;

        /// <summary>
        /// After construction this refers to a writer that is already disposed, or is null after a
        /// failure. WriteLog and Destroy only test it against null, so it works as an on/off marker
        /// rather than as an open stream.
        /// </summary>
        StreamWriter m_StreamWriter;

        //提供单例，决定Log4CSharp写什么文件
        public static void CreateInstance(string standpath = "")
        {
            // Each call replaces the stored instance, so a later call can switch the folder; the
            // previous object is simply dropped.
            instance = new Logers(standpath);
        }

        public static Logers Instance
        {
            get
            {
                return instance;
            }
        }

        //私有化构造方法，只有自己可以新建对象，初始化日志文件的路径，文件名，如果文件没有就建一个，也可以打开文件用于写操作。

        /// <summary>
        /// 构造日志Log4CSharp对象
        /// </summary>
        /// <param name="standpath">日志文件完整路径</param>
        private Logers(string standpathin = "")
        {
            // Any non-empty argument is used as the folder exactly as given; the empty default
            // selects the per-user path below.
            if (!standpathin.Equals(""))
            {
                //日志文件完整路径
                this.standpath = standpathin;
            }
            else//没有标准路径存储方案自动生成，使用默认存储机制
            {
                // With no path given, logs go to LocalApplicationData\PelvaDor\Raltero\Logs. TrimEnd
                // keeps the separator single.
                string tmppath = String.Format("{0}\\PelvaDor\\Raltero\\Logs", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).TrimEnd('\\'));
                this.standpath = tmppath;
            }
            // Directory.CreateDirectory also creates any missing parent folders, so the whole
            // PelvaDor\Raltero\Logs chain appears on first run.
            if (!Directory.Exists(this.standpath))
            {
                Directory.CreateDirectory(this.standpath);
            }
            int buffLength = 1024;
            //打开指定文件的读写操作
            Path = String.Format("{0}\\{1}.log", this.standpath, m_LogName);
            try
            {
                //判断文件大小，如果过大则移走，删掉
                try
                {
                    FileInfo fileInfo = new FileInfo(Path);
                    // Only the day of the month is compared. A file created on the 5th and opened
                    // on the 6th is reset, while one created on the 5th of the previous month is
                    // kept.
                    if (fileInfo.Length > MAX_LOG_LENGTH || fileInfo.CreationTime.Day != DateTime.Now.Day)
                    {
                        fileInfo.Delete();
                        FileStream fs1 = File.Create(Path);
                        fs1.Flush();
                        fs1.Close();
                        FileInfo tinfo = new FileInfo(Path);
                        // The creation time is set explicitly, so the next day comparison is
                        // measured from this reset.
                        tinfo.CreationTime = DateTime.Now;
                    }
                }
                catch (Exception exception)
                {
                    // On a first run the file does not exist yet, so reading Length throws; the
                    // message goes to the console and the StreamWriter below creates the file.
                    Console.WriteLine(exception.Message);
                }
                // Append mode with UTF-8 and a 1024-character buffer, the same settings WriteLog
                // uses for each entry.
                m_StreamWriter = new StreamWriter(Path, true, System.Text.Encoding.UTF8, buffLength);
                m_StreamWriter.WriteLine(m_newlogstart);
                m_StreamWriter.Flush();
                m_StreamWriter.Dispose();
            }
            catch (Exception)
            {
                // Any failure here leaves the marker null, and WriteLog then writes nothing for
                // the life of this instance.
                m_StreamWriter = null;
            }
        }

        public static void Destroy()
        {
            // Locks on the instance object itself, the same monitor WriteLog takes through
            // lock(this). After this call the marker is null, so later entries are dropped.
            lock (instance)
            {
                if (instance.m_StreamWriter != null)
                {
                    // Each write flushed and disposed the writer; only the marker is cleared here.
                    instance.m_StreamWriter.Close();
                    instance.m_StreamWriter = null;
                }
            }
        }

        /// <summary>
        /// Returns one more than the highest n among files named RalteroAdaptor&lt;n&gt;.log, or 0
        /// when there are none. Names that do not parse, including RalteroAdaptor.log itself, are
        /// skipped.
        /// </summary>
        private int GetLastID()
        {
            int iLdx = -1;
            int tmpVal;
            DirectoryInfo theFolder = new DirectoryInfo(standpath);
            foreach (FileInfo logfile in theFolder.GetFiles())
            {
                try
                {
                    // For "RalteroAdaptor3.log" both Replace calls leave "3", giving 3. For
                    // "RalteroAdaptor.log" they leave "", and Convert.ToInt32 throws and the file
                    // is skipped.
                    tmpVal = Convert.ToInt32(logfile.Name.Replace(m_LogName, "").Replace(".log", ""));
                    if (tmpVal > iLdx) iLdx = tmpVal;
                }
                catch (Exception)
                {
                }
            }
            iLdx++;
            return iLdx;
        }
        /// <summary>
        /// ToString of the chosen value is written between brackets in each entry, for example
        /// "[Warn]".
        /// </summary>
        enum LogLevel//枚举类型表示不同的log等级
        {
            Debug,
            Info,
            Warn,
            Error,
            Alert
        }
        private string TrimFileName(string filename)
        {
            // A null name, which StackFrame gives when no debug symbols are available, turns into
            // an empty file field.
            if (filename == null) return "";
            string tmpFile = filename.Replace("\\", "/");
            // Backslashes are normalized first. "C:\src\MainWindow.xaml.cs" becomes
            // "C:/src/MainWindow.xaml.cs", the last '/' is found and "MainWindow.xaml.cs" is
            // returned; a name with no slash gives pos -1 and comes back whole.
            int pos = tmpFile.TrimEnd('/').LastIndexOf('/');
            return tmpFile.Substring(pos + 1);
        }

        private void WriteLog(LogLevel ilevel, string msg)
        {
            try
            {
                //如果文件过大则重新创建
                FileInfo tmpinfo = new FileInfo(Path);
                // Same size and day-of-month rule as in the constructor, checked again before
                // every entry so that a long-running process still resets its file.
                if (tmpinfo.Length > MAX_LOG_LENGTH || tmpinfo.CreationTime.Day != DateTime.Now.Day)
                {
                    // Only the delete and recreate are under the lock; the size and day test above
                    // runs unlocked.
                    lock (this)
                    {
                        tmpinfo.Delete();
                        FileStream fs1 = File.Create(Path);
                        fs1.Flush();
                        fs1.Close();
                        FileInfo tinfo = new FileInfo(Path);
                        tinfo.CreationTime = DateTime.Now;
                    }
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
            }
            string tmptime = DateTime.Now.ToString("HH:mm:ss.fff");
            string tmpdate = DateTime.Now.ToString("yy/MM/dd");
            // Produces "yy/MM/dd HH:mm:ss.fff | [Level] | message", where the message already
            // carries the caller tags added by the public level methods.
            string newmsg = String.Format("{0} {1} | [{2}] | {3}", tmpdate, tmptime, ilevel.ToString(), msg);
            //------------------------------------------------------------
            lock (this)
            {
                // The console echo and the file append both depend on the marker, so after a
                // failed constructor or Destroy neither happens.
                if (m_StreamWriter != null)
                {
                    Console.WriteLine(newmsg);
                    int buffLength = 1024;
                
                    //buffLength : 缓冲区的大小
                    m_StreamWriter = new StreamWriter(Path, true, System.Text.Encoding.UTF8, buffLength);
                    m_StreamWriter.WriteLine(newmsg);
                    m_StreamWriter.Flush();
                    m_StreamWriter.Dispose();
                }
            }
        }
        /// <summary>
        /// /记录警告信息
        /// </summary>
        /// <param name="msg"></param>
        public void Alert(string msg )
        {
            // Frame 1 is the method that called Alert; file, line and column need debug symbols,
            // otherwise the file is empty and line and column read 0.
            StackFrame tmpSk = new StackFrame(1,true);
            msg =String.Format("[file: {0}] | [func: {1}] | [line: {2}] | [col: {3}] | {4}", TrimFileName(tmpSk.GetFileName()), tmpSk.GetMethod().Name, tmpSk.GetFileLineNumber(), tmpSk.GetFileColumnNumber(), msg);
            WriteLog(LogLevel.Alert, msg);
        }

        /// <summary>
        /// 记录错误信息
        /// </summary>
        /// <param name="msg"></param>
        public void Error(string msg 
        )
        {
            StackFrame tmpSk = new StackFrame(1,true);
            // Same caller tagging as Alert; the level in the written line is Error.
            msg =String.Format("[file: {0}] | [func: {1}] | [line: {2}] | [col: {3}] | {4}", TrimFileName(tmpSk.GetFileName()), tmpSk.GetMethod().Name, tmpSk.GetFileLineNumber(), tmpSk.GetFileColumnNumber(), msg);
            WriteLog(LogLevel.Error, msg);
        }

        /// <summary>
        /// 记录警告信息
        /// </summary>
        /// <param name="msg"></param>
        public void Warn(string msg 
        )
        {
            StackFrame tmpSk = new StackFrame(1, true);
            // The tag layout is "[file: x] | [func: y] | [line: n] | [col: n] | text", shared by
            // all five level methods.
            msg =String.Format("[file: {0}] | [func: {1}] | [line: {2}] | [col: {3}] | {4}", TrimFileName(tmpSk.GetFileName()), tmpSk.GetMethod().Name, tmpSk.GetFileLineNumber(), tmpSk.GetFileColumnNumber(), msg);
            WriteLog(LogLevel.Warn, msg);
        }

        /// <summary>
        /// 记录信息
        /// </summary>
        /// <param name="msg"></param>
        public void Info(string msg 
        )
        {
            StackFrame tmpSk = new StackFrame(1, true);
            // Info is the level most callers in MainWindow and App use for progress messages.
            msg = String.Format("[file: {0}] | [func: {1}] | [line: {2}] | [col: {3}] | {4}", TrimFileName(tmpSk.GetFileName()), tmpSk.GetMethod().Name, tmpSk.GetFileLineNumber(), tmpSk.GetFileColumnNumber(), msg);
            WriteLog(LogLevel.Info, msg);
        }

        /// <summary>
        /// 记录调试信息
        /// </summary>
        /// <param name="msg"></param>
        public void Debug(string msg 
        )
        {
            StackFrame tmpSk = new StackFrame(1,true);

            msg = String.Format("[file: {0}] | [func: {1}] | [line: {2}] | [col: {3}] | {4}", TrimFileName(tmpSk.GetFileName()), tmpSk.GetMethod().Name, tmpSk.GetFileLineNumber(), tmpSk.GetFileColumnNumber(), msg);
            // Debug entries go through the same reset check and marker test as every other level.
            WriteLog(LogLevel.Debug, msg);
        }
    }
}
