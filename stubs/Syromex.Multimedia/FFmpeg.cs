// Part of the stand-in for the maker's multimedia SDK: runs ffmpeg and ffprobe, which do the
// work of its converter and media analyser here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using ZALRELIN.Device;

namespace Syromex.Multimedia
{
	internal static class FFmpeg
	{
		public static Process Start(string tool, string arguments)
		{
			ProcessStartInfo info = new ProcessStartInfo(tool, arguments);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			Process process = Process.Start(info);
			// stderr is drained in the background so ffmpeg never blocks on a full pipe.
			process.ErrorDataReceived += delegate { };
			process.BeginErrorReadLine();
			return process;
		}

		/// <summary>
		/// ffprobe's facts about a file as flat keys, e.g. "format.duration" or
		/// "streams.stream.0.width"; null when it is not media.
		/// </summary>
		public static Dictionary<string, string> Probe(string path)
		{
			Process process = Start("ffprobe", string.Format("-v error -show_format -show_streams -of flat \"{0}\"", path));
			Dictionary<string, string> facts = new Dictionary<string, string>();
			string line;
			while ((line = process.StandardOutput.ReadLine()) != null)
			{
				int eq = line.IndexOf('=');
				if (eq > 0)
					facts[line.Substring(0, eq)] = line.Substring(eq + 1).Trim('"');
			}
			process.WaitForExit();
			return process.ExitCode == 0 && facts.ContainsKey("format.duration") ? facts : null;
		}

		/// <summary>
		/// The key prefix of the first stream of the type, e.g. "streams.stream.0."; attached
		/// pictures (cover art) are not video streams.
		/// </summary>
		public static string FindStream(Dictionary<string, string> facts, string codecType)
		{
			for (int i = 0; facts != null && facts.ContainsKey("streams.stream." + i + ".index"); i++)
			{
				string prefix = "streams.stream." + i + ".";
				if (Get(facts, prefix + "codec_type") == codecType && Get(facts, prefix + "disposition.attached_pic") != "1")
					return prefix;
			}
			return null;
		}

		public static string Get(Dictionary<string, string> facts, string key)
		{
			string value;
			return facts != null && facts.TryGetValue(key, out value) ? value : null;
		}

		public static double GetDouble(Dictionary<string, string> facts, string key)
		{
			string value = Get(facts, key);
			double result;
			if (value != null && value.Contains("/"))
			{
				string[] parts = value.Split('/');
				double den = Parse(parts[1]);
				return den == 0 ? 0 : Parse(parts[0]) / den;
			}
			return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0;
		}

		private static double Parse(string value)
		{
			double result;
			return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0;
		}

		/// <summary>
		/// Copies what the provider gives into a new temporary file with the name's extension.
		/// </summary>
		public static string ToTempFile(string name, IFileProvider provider)
		{
			string path = TempFile(Path.GetExtension(name));
			using (Stream source = provider.OpenRead(FileOptions.SequentialScan))
			using (FileStream target = File.Create(path))
			{
				source.CopyTo(target);
			}
			return path;
		}

		public static string TempFile(string extension)
		{
			return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
		}

		public static string Format(double value)
		{
			return value.ToString("0.###", CultureInfo.InvariantCulture);
		}
	}
}
