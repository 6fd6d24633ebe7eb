using System.Diagnostics;
using System.IO;

namespace ZALRELIN.Tests
{
	/// <summary>
	/// Makes test media with ffmpeg and reads facts with ffprobe.
	/// </summary>
	internal static class Media
	{
		public static string Run(string tool, string arguments)
		{
			ProcessStartInfo info = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			using (Process process = Process.Start(info))
			{
				process.ErrorDataReceived += delegate { };
				process.BeginErrorReadLine();
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output.Trim();
			}
		}

		/// <summary>
		/// A test pattern video with a tone, of the given size and seconds.
		/// </summary>
		public static string Video(string dir, string name, int width, int height, double seconds)
		{
			string path = Path.Combine(dir, name);
			Run("ffmpeg", string.Format(System.Globalization.CultureInfo.InvariantCulture,
				"-v error -y -f lavfi -i testsrc=size={0}x{1}:rate=24:duration={2} -f lavfi -i sine=duration={2} -c:v mpeg4 -c:a mp2 -shortest \"{3}\"",
				width, height, seconds, path));
			return path;
		}

		public static string Probe(string path, string entries)
		{
			return Run("ffprobe", string.Format("-v error -show_entries {0} -of default=nw=1:nk=1 \"{1}\"", entries, path));
		}
	}
}
