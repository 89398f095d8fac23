/*
 * Logging for the DHCP service. A single instance, created by a static initializer, routes
 * messages to a TraceSource whose listener writes dhcp.log beside the entry assembly, or beside
 * this assembly when there is no entry assembly. Each level method also echoes the raw text to the
 * console, prefixes the trace line with time and thread id, and flushes at once. Every exception,
 * including ones from setting up the file, is swallowed so logging never breaks the caller.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace SolriTor.SimpleDhcp
{
    public class Logger
    {
        static public Logger Instance
        {
            get
            {
                return _logger;
            }
        }

        static readonly String LoggerSource = "RalteroSimpleDhcp";
        static SourceSwitch _traceSwitch = new SourceSwitch(LoggerSource);
        static TraceSource _tracer = new TraceSource(LoggerSource);
        static TextWriterTraceListener _textWriter = null;

        /// <summary>
        /// 5 × 1024 × 1024 = 5,242,880 bytes.
        /// </summary>
        const int FILE_SIZE_LIMIT = 5 * 1024 * 1024;

        /// <summary>
        /// Checked once at start-up: a log over the limit is deleted, so the file starts again
        /// empty instead of being trimmed.
        /// </summary>
        private void DeleteIfLarge(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    FileInfo fileInfo = new FileInfo(path);
                    if (fileInfo.Length > FILE_SIZE_LIMIT)
                    {
                        File.Delete(path);
                    }
                }
            }
            catch
            {
            }
        }

        private Logger()
        {
            try
            {
                string strExeFile = (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(Logger).Assembly).Location;
                string DirPath = Directory.GetParent(strExeFile).ToString();

                var path = DirPath + "\\dhcp.log";

                DeleteIfLarge(path);

                // If anything above throws, no listener is added and later messages reach only the
                // console.
                _traceSwitch.Level = SourceLevels.All;
                _textWriter = new TextWriterTraceListener(path, LoggerSource);
                _textWriter.TraceOutputOptions = TraceOptions.None;
                _tracer.Listeners.Add(_textWriter);
                _tracer.Switch = _traceSwitch;
            }
            catch
            {
            }


        }

        /// <summary>
        /// Declared after the static fields the constructor uses. Static initializers run in text
        /// order, so moving this line above them would let the constructor see null.
        /// </summary>
        static Logger _logger = new Logger();

        public string FormatString(string msg)
        {
            string s;
            try
            {
                // Time of day only; lines from different days look alike.
                var dtString = System.DateTime.Now.ToString("HH:mm:ss");
                var tid = Thread.CurrentThread.ManagedThreadId.ToString();

                s = String.Format("{0} [{1}] ",
                        dtString, tid) + msg;
            }
            catch
            {
                s = "Format Error: " + msg;
            }

            return s;
        }

        public void Info(string s)
        {
            try
            {
                Console.WriteLine(s);
                _tracer.TraceInformation("{0:s}", FormatString(s));
                _tracer.Flush();
            }
            catch
            {
            }
        }

        public void Debug(string s)
        {
            try
            {
                Console.WriteLine(s);
                _tracer.TraceData(TraceEventType.Verbose, 0, FormatString(s));
                _tracer.Flush();
            }
            catch
            {
            }
        }

        public void Warn(string s)
        {
            try
            {
                Console.WriteLine(s);
                _tracer.TraceData(TraceEventType.Warning, 0, FormatString(s));
                _tracer.Flush();
            }
            catch
            {
            }
        }


        public void Error(string s)
        {
            try
            {
                Console.WriteLine(s);
                _tracer.TraceData(TraceEventType.Error, 0, FormatString(s));
                _tracer.Flush();
            }
            catch
            {
            }
        }

        public void Close()
        {
            try
            {
                _tracer.Close();
            }
            catch
            {
            }
        }
    }
}
