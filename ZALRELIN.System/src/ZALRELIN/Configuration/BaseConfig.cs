using System;
using System.IO;

namespace ZALRELIN.Configuration
{
	public enum VideoQuality
	{
		Best,
		Standard,
		Low
	}

	public class ConverterConfig
	{
		public ConverterConfig()
		{
			DefaultVideoFormat = "mp4";
			DefaultAudioFormat = "mp3";
			Quality = VideoQuality.Standard;
		}

		public string DefaultVideoFormat { get; set; }

		public string DefaultAudioFormat { get; set; }

		public VideoQuality Quality { get; set; }
	}

	/// <summary>
	/// The library's settings, with their defaults in code; callers change them on Instance.
	/// </summary>
	public class BaseConfig
	{
		private static readonly BaseConfig instance = new BaseConfig();

		private BaseConfig()
		{
			Converter = new ConverterConfig();
		}

		public static BaseConfig Instance
		{
			get { return instance; }
		}

		public ConverterConfig Converter { get; private set; }

		/// <summary>
		/// This product's folder under the user's application data, created when missing.
		/// </summary>
		public static string MyAppDataPath
		{
			get
			{
				string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZALRELIN");
				Directory.CreateDirectory(path);
				return path;
			}
		}
	}
}
