using System;
using System.Diagnostics;

namespace ZALRELIN.Common
{
	/// <summary>
	/// The library's shared log: every line goes to Trace, so the host chooses where it lands
	/// by adding a trace listener.
	/// </summary>
	public static class Loger
	{
		public static void Write(Exception ex)
		{
			WriteLine(ex.ToString(), LogLevel.Error);
		}

		public static void Write(string message, Exception ex)
		{
			WriteLine(string.Format("{0} {1}", message, ex), LogLevel.Error);
		}

		public static void WriteLine(string message, Exception ex)
		{
			Write(message, ex);
		}

		public static void WriteLine(string message, LogLevel level)
		{
			Trace.WriteLine(string.Format("{0} {1} : {2}", DateTime.Now, level, message));
		}
	}
}
