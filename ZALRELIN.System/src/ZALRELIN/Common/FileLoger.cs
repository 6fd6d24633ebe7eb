using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ZALRELIN.Common
{
	public class FileLoger
	{
		private LogLevel logLevel = LogLevel.All;
		private string logPath = string.Empty;
		private object fileLock = new object();

		public FileLoger(LogLevel logLevel, string logPath)
		{
			// A null or empty path turns file logging off: the level becomes None and logPath
			// stays empty.
			if (string.IsNullOrEmpty(logPath))
			{
				this.logLevel = LogLevel.None;
				return;
			}

			this.logLevel = logLevel;
			this.LogPath = logPath;
		}

		public void WriteLine(LogLevel level, string[] lines)
		{
			foreach (string line in lines)
			{
				WriteLine(level, line);
			}
		}

		public void WriteLine(Exception ex, string line)
		{
			WriteLine(LogLevel.Error, string.Format("{0} : {1}", line, ex.ToString()));
		}

		public void WriteLine(Exception ex)
		{
			WriteLine(LogLevel.Error, ex.ToString());
		}

		public void WriteLine(LogLevel level, string format, params object[] args)
		{
			 WriteLine(level, string.Format(format, args));
		}

		public void WriteLine(LogLevel level, string line)
		{
			// Every line goes to Trace, even one the level mask below keeps out of the file; the
			// mask passes a level only if they share a bit.
			Trace.WriteLine(string.Format("DCDC : {0}", line));

			// 설정에서 보지 않기로 한 설정이면 무시함.
			if ((this.logLevel & level) == 0)
			{
				return;
			}

			// The file is opened and closed for each line under the lock, appending with
			// FileShare.Read so readers can follow it while it is written.
			lock (fileLock)
			{
				FileStream fs = null;
				try
				{
					fs = new FileStream(this.logPath, FileMode.Append, FileAccess.Write, FileShare.Read);
					StreamWriter sw = new StreamWriter(fs);
					sw.WriteLine(string.Format("{0} {1,-5} : {2}", DateTime.Now, level, line));
					// Disposing the writer flushes it and closes the file.
					sw.Dispose();
				}
				catch (Exception e)
				{
					// A failed write is reported only to Trace; the line is lost and the caller
					// sees no exception. The file is still closed, so later lines can open it; the
					// close releases the handle even when it fails to flush.
					Trace.WriteLine(string.Format("LOG_ERROR : Write logFile failed!!! {0}", e.Message));
					try
					{
						if (fs != null)
							fs.Dispose();
					}
					catch (IOException)
					{
					}
				}
			}
		}

		/// <summary>
		/// Turns the given path into a new file in the same directory, e.g. logs/app.txt becomes
		/// logs/app_&lt;yyyy-MM-dd hh-mm-ss fff&gt;.log, whatever the given extension.
		/// </summary>
		private string AutoTruncLogFile(string path)
		{
			string filename = Path.GetFileNameWithoutExtension(path);
			string dirname = Path.GetDirectoryName(path);
			string newpath = Path.Combine(dirname, string.Format("{0}_{1}.log", filename, DateTime.Now.ToString("yyyy-MM-dd hh-mm-ss fff")));

			// 들어온 경로에 대한 처리
			try
			{
				// LogFile 처리를 위한 폴더 생성
				// If the directory cannot be created, the error goes only to Trace and the
				// computed path is still returned.
				if (!Directory.Exists(dirname))
				{
					Directory.CreateDirectory(dirname);
				}

				// Dir의 File모드 체크.
				lock (fileLock)
				{
					int i = 0;
					// At most 10 retries, each adding the counter 0 to 9 after the timestamp; if
					// every candidate exists, the last one is used anyway.
					while (File.Exists(newpath) && i < 10)
					{
						newpath = Path.Combine(dirname, string.Format("{0}_{1}{2}.log", filename, DateTime.Now.ToString("yyyy-MM-dd hh-mm-ss fff"), i++));
					}
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(string.Format("LOG_ERROR : Create logFile Directory failed!!! {0}", e.Message));
			}

			return newpath;
		}

		public LogLevel Level
		{
			get { return this.logLevel; }
			set { this.logLevel = value; }
		}

		public string LogPath
		{
			get { return this.logPath; }
			// The stored path is the generated timestamped name, not the value passed in.
			private set { this.logPath = AutoTruncLogFile(value); }
		}
	}
}
