using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ZALRELIN.Common
{
	public static class FileUtils
	{
		/// <summary>
		/// Tries up to the given number of times, a second apart, to delete the file; a missing
		/// file counts as deleted. Errors are logged, never thrown.
		/// </summary>
		public static bool SafeDeleteFile(string fileName, int tries)
		{
			for (int i = 0; i < tries; i++)
			{
				try
				{
					if (File.Exists(fileName))
						File.Delete(fileName);
					return true;
				}
				catch (Exception ex)
				{
					Loger.Write("Delete file error: ", ex);
				}
				Thread.Sleep(1000);
			}
			return false;
		}

		/// <summary>
		/// Shows the file in the system's file browser: selected in Explorer on Windows, its
		/// folder opened elsewhere.
		/// </summary>
		public static void ExplorerFile(string fileName)
		{
			try
			{
				if (OSUtils.IsWindows)
					Process.Start("explorer.exe", string.Format("/select,\"{0}\"", fileName));
				else
					Process.Start("xdg-open", string.Format("\"{0}\"", Path.GetDirectoryName(Path.GetFullPath(fileName))));
			}
			catch (Exception ex)
			{
				Loger.Write("Explorer file error: ", ex);
			}
		}
	}

	public static class UnixPath
	{
		/// <summary>
		/// "a/b.heic" gives "heic"; a null or empty name, or one without extension, gives "".
		/// </summary>
		public static string GetExtensionWithoutDot(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
				return string.Empty;
			return Path.GetExtension(fileName).TrimStart('.');
		}
	}
}
