/*
 * Holds one set of conversion output settings: container and codec FourCCs, video size, bitrates,
 * frame rate, audio layout and image format. They are built from the current converter
 * configuration, from an XML profile element, or by cloning. Build picks a preset per media type.
 * FromXml and SaveToXml round-trip every property except ImageFormat through attributes, storing
 * TVNorm and MPEGFormat as VideoNorm and VideoFormat. KeepOriginalResolution encodes "use the
 * source size" as a zero width or height.
 */
using System;
using System.Globalization;
using System.Xml;
using Syromex.Multimedia;
using ZALRELIN.Common;
using ZALRELIN.Device;
using System.Drawing;
using System.Drawing.Imaging;

namespace ZALRELIN.Conversion
{
	#region EPEncodeParams
	/// <summary>
	/// 可兼容EPEncodeParams的EncodeParams。为了兼容PCTrans 1.8.5.0 (1.8.6.6)。本类型用于LoadOutputProfileTask以及
	/// EPEncodeParams在转换时的替换。
	/// </summary>
	public sealed class EPEncodeParams : IEncodeParams, ICloneable
	{
		/// <summary>
		/// Only the XML constructor and SaveToXml in this class read or write these descriptive
		/// strings.
		/// </summary>
		public string FormatName;
		public string FormatIcon;
		public string ProfileIcon;

		/// <summary>
		/// Container format as a four-character code packed by MediaUtils.MakeFourCC and written
		/// back with StringFromFourCC.
		/// </summary>
		public uint FileFourCC { get; set; }

		public string FormatExt { get; set; }

		public int SampleRate { get; set; }

		public EPVideoResizeStyle ResizeStyle { get; set; }

		public EPVideoInterpolationStyle Interpolation { get; set; }

		public int VideoWidth { get; set; }

		public int VideoHeight { get; set; }

		/// <summary>
		/// 音频数据的码率。
		/// </summary>
		public int AudioBitrate { get; set; }

		public int Channel { get; set; }

		public double FrameRate { get; set; }

		/// <summary>
		/// 视频数据的码率。在VBR模式（变码率）下保存的是峰值码率。
		/// </summary>
		public int VideoBitrate { get; set; }

		//四字符的编码器格式
		public uint AudioEncoder { get; set; }

		//四字符的编码器格式
		public uint VideoEncoder { get; set; }

		public EPTVNorm TVNorm { get; set; }

		public EPMPEGFormat MPEGFormat { get; set; }

		/// <summary>
		/// 指示DVD转换的视频是否使用VBR（变码率）。
		/// </summary>
		public bool VideoVBR { get; set; }

		/// <summary>
		/// 指示DVD转换的音频是否使用VBR（变码率）。
		/// </summary>
		public bool AudioVBR { get; set; }

		public TimeSpan MaxDuration { get; set; }

		public ImageFormat ImageFormat { get; set; }

		public EPEncodeParams()
		{ }

		#region Build
		/// <summary>
		/// Returns a new preset for the requested type. Video reads quality and the default
		/// extension from BaseConfig, audio and image delegate to their builders, and any other
		/// type yields an all-default instance. The platform argument is only forwarded, and
		/// neither builder reads it.
		/// </summary>
		public static EPEncodeParams Build(Size videoSize, MediaType outputMediaType, MobilePlatformID platform)
		{
			//video
			EPEncodeParams encodeParams;
			switch (outputMediaType)
			{
				case MediaType.Video:
					{
						// Divisor in the bitrate formula below: 1.5 * 24 / 12 works out to 3 bits
						// per pixel at Standard quality.
						const int PIXELBITRATE = 12;
						string videoFormat = Configuration.BaseConfig.Instance.Converter.DefaultVideoFormat;

						encodeParams = new EPEncodeParams();

						encodeParams.FileFourCC = MediaUtils.MakeFourCC("AVC ");
						encodeParams.VideoEncoder = MediaUtils.MakeFourCC("H264");

						// A quality value that matches no case below leaves the factor at 1.
						double qualityFactor = 1;
						switch (Configuration.BaseConfig.Instance.Converter.Quality)
						{
							case Configuration.VideoQuality.Best:
								qualityFactor = 1.5;
								break;

							case Configuration.VideoQuality.Standard:
								qualityFactor = 1;
								break;

							case Configuration.VideoQuality.Low:
								qualityFactor = 0.5;
								break;
						}
						// An empty size falls back to 240x320 before the bitrate is computed.
						if (videoSize.IsEmpty)
						{
							videoSize = new Size(240, 320);
						}
						// For 240x320, 76800 pixels * 1.5 * 24 / 12 gives 230400 bps at Standard,
						// 345600 at Best and 115200 at Low. Small frames hit the floor: 160x120 at
						// Standard gives 57600, which is raised to 90000.
						encodeParams.VideoBitrate = (int)Math.Max(90000, videoSize.Height * videoSize.Width * 1.5 * 24 * qualityFactor / PIXELBITRATE);

						encodeParams.ResizeStyle = EPVideoResizeStyle.Normal;

						encodeParams.FrameRate = 24;
						// keep the height value is bigger than width value.
						if (videoSize.Height > videoSize.Width)
						{
							// The larger dimension ends up in VideoWidth: Size(240, 320) becomes
							// VideoWidth 320 and VideoHeight 240, and a square size keeps both
							// values.
							encodeParams.VideoWidth = videoSize.Height;
							encodeParams.VideoHeight = videoSize.Width;
						}
						else
						{
							encodeParams.VideoWidth = videoSize.Width;
							encodeParams.VideoHeight = videoSize.Height;
						}

						//audio
						encodeParams.AudioEncoder = MediaUtils.MakeFourCC("AAC ");
						// Same audio layout as the audio preset (44.1 kHz stereo at 128000 bps),
						// but encoded as AAC instead of MP3.
						encodeParams.SampleRate = 44100;
						encodeParams.Channel = 2;
						encodeParams.AudioBitrate = 128 * 1000;
						encodeParams.FormatExt = videoFormat;
					}
					break;

				case MediaType.Audio:
					{
						encodeParams = EPEncodeParams.BuildAudioEncodeParams(platform);
					}
					break;

				case MediaType.Image:
					{
						encodeParams = EPEncodeParams.BuildImageEncodeParams(platform);
					}
					break;

				default:
					{
						encodeParams = new EPEncodeParams();
					}
					break;
			}

			return encodeParams;
		}

		/// <summary>
		/// Fixed MP3 codec in an MP3 container; only the file extension comes from configuration.
		/// </summary>
		public static EPEncodeParams BuildAudioEncodeParams(MobilePlatformID platform)
		{
			EPEncodeParams encodeParams = new EPEncodeParams();

			encodeParams.FileFourCC = MediaUtils.MakeFourCC("MP3 ");
			encodeParams.SampleRate = 44100;
			encodeParams.Channel = 2;
			encodeParams.AudioBitrate = 128 * 1000;
			encodeParams.AudioEncoder = MediaUtils.MakeFourCC("MP3 ");
			encodeParams.FormatExt = Configuration.BaseConfig.Instance.Converter.DefaultAudioFormat;
			return encodeParams;
		}

		/// <summary>
		/// Sets only the extension and ImageFormat, so codec and size fields stay zero and
		/// KeepOriginalResolution reads false.
		/// </summary>
		public static EPEncodeParams BuildImageEncodeParams(MobilePlatformID platform)
		{
			EPEncodeParams encodeParams = new EPEncodeParams();

			encodeParams.FormatExt = "JPG";
			encodeParams.ImageFormat = ImageFormat.Jpeg;

			return encodeParams;
		}
		#endregion

		#region XML
		/// <summary>
		/// Every numeric and boolean attribute must parse, or int.Parse or bool.Parse throws and
		/// FromXml passes the exception on. Enum values are stored as integers and cast back
		/// directly, so any integer is accepted.
		/// </summary>
		private EPEncodeParams(XmlElement node)
		{
			this.FileFourCC = MediaUtils.MakeFourCC(node.GetAttribute("FileFourCC"));
			this.SampleRate = int.Parse(node.GetAttribute("SampleRate"));
			this.ResizeStyle = (EPVideoResizeStyle)int.Parse(node.GetAttribute("ResizeStyle"));
			this.Interpolation = (EPVideoInterpolationStyle)int.Parse(node.GetAttribute("Interpolation"));
			this.VideoWidth = int.Parse(node.GetAttribute("VideoWidth"));
			this.VideoHeight = int.Parse(node.GetAttribute("VideoHeight"));
			this.AudioBitrate = int.Parse(node.GetAttribute("AudioBitrate"));
			this.Channel = int.Parse(node.GetAttribute("Channel"));
			// Parsed and written with the invariant culture, so a profile loads under any culture.
			this.FrameRate = double.Parse(node.GetAttribute("FrameRate"), CultureInfo.InvariantCulture);
			this.VideoBitrate = int.Parse(node.GetAttribute("VideoBitrate"));
			this.AudioEncoder = MediaUtils.MakeFourCC(node.GetAttribute("AudioEncoder"));
			this.VideoEncoder = MediaUtils.MakeFourCC(node.GetAttribute("VideoEncoder"));
			this.TVNorm = (EPTVNorm)int.Parse(node.GetAttribute("VideoNorm"));
			this.MPEGFormat = (EPMPEGFormat)int.Parse(node.GetAttribute("VideoFormat"));
			this.VideoVBR = bool.Parse(node.GetAttribute("VideoVBR"));
			this.AudioVBR = bool.Parse(node.GetAttribute("AudioVBR"));
			this.FormatExt = node.GetAttribute("FormatExt");
			this.FormatName = node.GetAttribute("FormatName");
			this.FormatIcon = node.GetAttribute("FormatIcon");
			this.ProfileIcon = node.GetAttribute("ProfileIcon");

			TimeSpan maxDuration;
			// MaxDuration is the only tolerant field: if the attribute cannot be parsed, it stays
			// TimeSpan.Zero.
			if (TimeSpan.TryParse(node.GetAttribute("MaxDuration"), out maxDuration))
			{
				MaxDuration = maxDuration;
			}
		}

		public static EPEncodeParams FromXml(XmlElement node)
		{
			return new EPEncodeParams(node);
		}

		/// <summary>
		/// Writes the same attribute names the XML constructor reads, in forms it can parse back.
		/// FourCCs are written as strings, enums as integers and booleans as True or False.
		/// FrameRate uses the invariant culture, and ImageFormat is not written.
		/// </summary>
		public void SaveToXml(XmlElement node)
		{
			node.SetAttribute("FileFourCC", MediaUtils.StringFromFourCC(this.FileFourCC));
			node.SetAttribute("SampleRate", this.SampleRate.ToString());
			node.SetAttribute("ResizeStyle", ((int)this.ResizeStyle).ToString());
			node.SetAttribute("Interpolation", ((int)this.Interpolation).ToString());
			node.SetAttribute("VideoWidth", this.VideoWidth.ToString());
			node.SetAttribute("VideoHeight", this.VideoHeight.ToString());
			node.SetAttribute("AudioBitrate", this.AudioBitrate.ToString());
			node.SetAttribute("Channel", this.Channel.ToString());
			node.SetAttribute("FrameRate", this.FrameRate.ToString(CultureInfo.InvariantCulture));
			node.SetAttribute("VideoBitrate", this.VideoBitrate.ToString());
			node.SetAttribute("AudioEncoder", MediaUtils.StringFromFourCC(this.AudioEncoder));
			node.SetAttribute("VideoEncoder", MediaUtils.StringFromFourCC(this.VideoEncoder));
			node.SetAttribute("VideoNorm", ((int)this.TVNorm).ToString());
			node.SetAttribute("VideoFormat", ((int)this.MPEGFormat).ToString());
			node.SetAttribute("VideoVBR", this.VideoVBR.ToString());
			node.SetAttribute("AudioVBR", this.AudioVBR.ToString());
			node.SetAttribute("FormatExt", this.FormatExt);
			node.SetAttribute("FormatName", this.FormatName);
			node.SetAttribute("FormatIcon", this.FormatIcon);
			node.SetAttribute("ProfileIcon", this.ProfileIcon);
			// TimeSpan.ToString produces the constant format that TimeSpan.TryParse accepts, so
			// the duration round-trips.
			node.SetAttribute("MaxDuration", MaxDuration.ToString());
		}
		#endregion

		#region ICloneable Members

		/// <summary>
		/// Shallow copy: every field is a value type or a string except ImageFormat, whose
		/// reference is shared with the clone.
		/// </summary>
		public Object Clone()
		{
			return MemberwiseClone();
		}

		#endregion

		/// <summary>
		/// A zero dimension means "keep the source size". The getter is true only when VideoEncoder
		/// is nonzero and either dimension is zero. Setting true zeroes both dimensions; setting
		/// false changes nothing, so turning it off requires assigning real dimensions.
		/// </summary>
		public bool KeepOriginalResolution
		{
			get
			{
				return this.VideoEncoder != 0 && (VideoWidth == 0 || VideoHeight == 0);
			}
			set
			{
				if (value)
				{
					VideoWidth = 0;
					VideoHeight = 0;
				}
			}
		}
	}
	#endregion
}
