/*
 * Writes timestamped, levelled log lines both to Trace and to a per-process file under the local
 * application data folder. A lazily created singleton builds the folder and file and appends a
 * start marker with OS and architecture lines. Each level method prefixes the caller's file,
 * method, line and column, then WriteLog formats the line. WriteLog opens, writes and disposes a
 * fresh append-mode writer for every message under a lock.
 */
using System.Diagnostics;
using System;
using System.IO;

namespace loggers {
	public class loger {
		private static string m_newlogstart = "    ------------    New Log Start    ------------    ";

		private static readonly object m_singltonHelper = new object();
		private static loger instance = null;
		
		/// <summary>
		/// Replaces any existing instance without taking the lock.
		/// </summary>
		public static void CreateInstance() {
			instance = new loger();
		}
		/// <summary>
		/// Double-checked locking: the outer test skips the lock once an instance exists, and the
		/// inner test stops two racing threads from each creating one.
		/// </summary>
		public static loger Instance {
			get {
				if(null == instance) {
					lock(m_singltonHelper) {
						if(null == instance) {
							instance = new loger();
						}
					}
				}
				return instance;
			}
		}

		/// <summary>
		/// Only the member name reaches the log, because WriteLog formats the value with {0};
		/// LogLevel.Warn is written as [Warn].
		/// </summary>
		enum LogLevel {
			Debug = 0,
			Info,
			Warn,
			Error,
			Alert
		}

		private string m_logname { get; set; }
		private string m_standpath { get; set; }
		public string m_logpath { get; private set; }
		private StreamWriter m_StreamWriter;

		private loger() {
			m_standpath = string.Format(@"{0}\PelvaDor\Raltero\Logs\", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).TrimEnd('\\'));

			if(!Directory.Exists(m_standpath)) {
				Directory.CreateDirectory(m_standpath);
			}

			int iBufferSize = 1024;

			// The file is named after the running executable; a domain friendly name of
			// "IcsOn.exe" gives "IcsOn.log".
			m_logpath = string.Format(@"{0}\{1}.log", m_standpath.TrimEnd('\\'), Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName));
			try {
				try {
					// An append-mode StreamWriter also creates a missing file, so a failure here
					// is ignored.
					if(!File.Exists(m_logpath)) {
						FileStream fs = File.Create(m_logpath);
						fs.Flush();
						fs.Close();
						fs.Dispose();
					}
				} catch {

				}
				m_StreamWriter = new StreamWriter(m_logpath, true, System.Text.Encoding.UTF8, iBufferSize);
				m_StreamWriter.WriteLine(m_newlogstart);
				m_StreamWriter.Flush();
				m_StreamWriter.Dispose();
				Info("    OS:  " + Environment.OSVersion.ToString());
				// If this or the writer above throws, m_StreamWriter is cleared; WriteLog opens
				// its own writer each time, so later messages are still attempted.
				Info("  Arch:  " + Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE").ToString());
			} catch(Exception) {
				m_StreamWriter = null;
			}
		}

		public static void Destroy() {
			// Locks on the instance itself, the same monitor WriteLog takes, and dereferences it,
			// so an instance must already exist.
			lock(instance) {
				if(null != instance.m_StreamWriter) {
					// Each write flushed and disposed the writer; only the marker is cleared here.
					instance.m_StreamWriter.Close();
					instance.m_StreamWriter = null;
				}
			}
		}

		public void SetLogName(string logname) {
			m_logname = logname;
		}
		public void SetLogPath(string logpath) {
			m_logpath = logpath;
		}

		/// <summary>
		/// For example, "C:\src\App.xaml.cs" becomes "App.xaml.cs". A name without a separator is
		/// returned whole, and a missing name (no debug symbols) gives "".
		/// </summary>
		private string TrimFileName(string filename) {
			string str = (filename ?? "").Replace("\\", "/");
			// Trailing separators are trimmed only for the search, so "a/b/" yields "b/" rather
			// than an empty string.
			int index = str.TrimEnd('/').LastIndexOf('/');
			return str.Substring(index + 1);
		}

		private void WriteLog(LogLevel ilevel, string msg) {
			try {
				string strTime = DateTime.Now.ToString("HH:mm:ss.fff");
				string strDate = DateTime.Now.ToString("yy/MM/dd");
				string strLevel = string.Format("{0}", ilevel);
				string logtxt = string.Format("{0} {1} | [{2}] | {3}", strDate, strTime, strLevel, msg);

				lock(this) {
					Trace.WriteLine(logtxt);
					if(null != m_StreamWriter) {
						// A writer left from an earlier call is released first; the new one is
						// flushed and disposed at once, so each line reaches the file before the
						// lock is released.
						m_StreamWriter.Dispose();
						m_StreamWriter.Close();
						m_StreamWriter = null;
					}
					int iBufferSize = 1024;

					m_StreamWriter = new StreamWriter(m_logpath, true, System.Text.Encoding.UTF8, iBufferSize);
					m_StreamWriter.WriteLine(logtxt);
					m_StreamWriter.Flush();
					m_StreamWriter.Dispose();
				}
			} catch { }
		}

		public void Alert(string msg) {
			try {
				// Frame 1 is the method that called the logger. Without debug symbols, GetFileName
				// returns null and the file name is left empty.
				StackFrame sf = new StackFrame(1, true);
				msg = string.Format("[file: {0}] | [func: {1}] | [line: {2}] | [col: {3}] | {4}", TrimFileName(sf.GetFileName()),
						sf.GetMethod().Name,
						sf.GetFileLineNumber(),
						sf.GetFileColumnNumber(),
						msg);

				WriteLog(LogLevel.Alert, msg);
			} catch { }
		}

		/// <summary>
		/// Same frame lookup and format as Alert; any exception here or in WriteLog is swallowed so
		/// logging does not throw to the caller.
		/// </summary>
		public void Error(string msg) {
			try {
				StackFrame sf = new StackFrame(1, true);
				msg = string.Format("[file: {0}] | [func: {1}] | [line: {2}] | [col: {3}] | {4}", TrimFileName(sf.GetFileName()),
					sf.GetMethod().Name,
					sf.GetFileLineNumber(),
					sf.GetFileColumnNumber(),
					msg);
				
				WriteLog(LogLevel.Error, msg);
			} catch { }
		}

		public void Warn(string msg) {
			try {
				StackFrame sf = new StackFrame(1, true);
				msg = string.Format("[file: {0}] | [func: {1}] | [line: {2}] | [col: {3}] | {4}", TrimFileName(sf.GetFileName()),
					sf.GetMethod().Name,
					sf.GetFileLineNumber(),
					sf.GetFileColumnNumber(),
					msg);

				WriteLog(LogLevel.Warn, msg);
			} catch { }
		}

		public void Info(string msg) {
			try {
				StackFrame sf = new StackFrame(1, true);
				msg = string.Format("[file: {0}] | [func: {1}] | [line: {2}] | [col: {3}] | {4}", TrimFileName(sf.GetFileName()),
					sf.GetMethod().Name,
					sf.GetFileLineNumber(),
					sf.GetFileColumnNumber(),
					msg);

				WriteLog(LogLevel.Info, msg);
			} catch { }
		}

		public void Debug(string msg) {
			try {
				StackFrame sf = new StackFrame(1, true);
				msg = string.Format("[file: {0}] | [func: {1}] | [line: {2}] | [col: {3}] | {4}", TrimFileName(sf.GetFileName()),
						sf.GetMethod().Name,
						sf.GetFileLineNumber(),
						sf.GetFileColumnNumber(),
						msg);

				WriteLog(LogLevel.Debug, msg);
			} catch { }
		}
	}
}
