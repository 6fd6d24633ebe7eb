// Stand-in for the maker's out-of-process media analyser, which can't be had: ffprobe reads the
// facts and ffmpeg grabs thumbnails from the content the IFileProvider hands over.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Syromex.COM;
using Syromex.Multimedia.Converter;
using ZALRELIN.Device;

namespace Syromex.Multimedia.MediaInfo
{
	/// <summary>
	/// Answers media questions by first copying the provider's content to a temporary file, which a
	/// finally block deletes. GetMediaInfo runs ffprobe and builds a MediaFileInfo from its flat
	/// keys, or returns null when ffprobe fails or reports no duration. GetThumbnail has ffmpeg
	/// seek to position and write one frame, scaled to width by height, as a temporary PNG whose
	/// bytes BitmapData decodes on ToBitmap; it returns null on a nonzero exit or a missing image,
	/// and never writes position back. The fileType and model arguments are not used.
	/// </summary>
	public enum FILE_TYPE
	{
		ENCAPSULATION_DEFAULT
	}

	public interface IMediaVideoStreamInfo
	{
		string Codec { get; }
		int Width { get; }
		int Height { get; }
		double FrameRate { get; }
	}

	public interface IMediaAudioStreamInfo
	{
		string Codec { get; }
		int SampleRate { get; }
		int Channels { get; }
	}

	public interface IMediaFileInfo
	{
		/// <summary>
		/// Seconds.
		/// </summary>
		double Duration { get; }

		/// <summary>
		/// Bits per second of the whole file.
		/// </summary>
		long BitRate { get; }

		/// <summary>
		/// The first video stream that is not cover art, or null.
		/// </summary>
		IMediaVideoStreamInfo DefaultVideoStream { get; }

		IMediaAudioStreamInfo DefaultAudioStream { get; }
	}

	public interface IMarshalBitmapData
	{
		Bitmap ToBitmap();
	}

	public interface IRemoteMediaInfo
	{
		/// <summary>
		/// Null when the content is not media.
		/// </summary>
		IMediaFileInfo GetMediaInfo(string fileName, IFileProvider fileProvider, FILE_TYPE fileType, DEC_MODEL model);

		/// <summary>
		/// A frame of the given size at position seconds (moved to the frame taken), or null.
		/// </summary>
		IMarshalBitmapData GetThumbnail(string fileName, IFileProvider fileProvider, int width, int height, DEC_MODEL model, ref double position);
	}

	public static class RemoteMediaInfoHelper
	{
		public static IRemoteMediaInfo CreateInstance()
		{
			return new RemoteMediaInfo();
		}
	}

	/// <summary>
	/// A local copy of media facts.
	/// </summary>
	public class MediaFileInfo : IMediaFileInfo
	{
		public MediaFileInfo(IMediaFileInfo source)
		{
			Duration = source.Duration;
			BitRate = source.BitRate;
			if (source.DefaultVideoStream != null)
				DefaultVideoStream = new StreamInfo(source.DefaultVideoStream.Codec, source.DefaultVideoStream.Width,
					source.DefaultVideoStream.Height, source.DefaultVideoStream.FrameRate, 0, 0);
			if (source.DefaultAudioStream != null)
				DefaultAudioStream = new StreamInfo(source.DefaultAudioStream.Codec, 0, 0, 0,
					source.DefaultAudioStream.SampleRate, source.DefaultAudioStream.Channels);
		}

		internal MediaFileInfo(Dictionary<string, string> facts)
		{
			Duration = FFmpeg.GetDouble(facts, "format.duration");
			BitRate = (long)FFmpeg.GetDouble(facts, "format.bit_rate");
			string video = FFmpeg.FindStream(facts, "video"), audio = FFmpeg.FindStream(facts, "audio");
			if (video != null)
				DefaultVideoStream = new StreamInfo(FFmpeg.Get(facts, video + "codec_name"), (int)FFmpeg.GetDouble(facts, video + "width"),
					(int)FFmpeg.GetDouble(facts, video + "height"), FFmpeg.GetDouble(facts, video + "avg_frame_rate"), 0, 0);
			if (audio != null)
				DefaultAudioStream = new StreamInfo(FFmpeg.Get(facts, audio + "codec_name"), 0, 0, 0,
					(int)FFmpeg.GetDouble(facts, audio + "sample_rate"), (int)FFmpeg.GetDouble(facts, audio + "channels"));
		}

		public double Duration { get; private set; }
		public long BitRate { get; private set; }
		public IMediaVideoStreamInfo DefaultVideoStream { get; private set; }
		public IMediaAudioStreamInfo DefaultAudioStream { get; private set; }

		private class StreamInfo : IMediaVideoStreamInfo, IMediaAudioStreamInfo
		{
			public StreamInfo(string codec, int width, int height, double frameRate, int sampleRate, int channels)
			{
				Codec = codec;
				Width = width;
				Height = height;
				FrameRate = frameRate;
				SampleRate = sampleRate;
				Channels = channels;
			}

			public string Codec { get; private set; }
			public int Width { get; private set; }
			public int Height { get; private set; }
			public double FrameRate { get; private set; }
			public int SampleRate { get; private set; }
			public int Channels { get; private set; }
		}
	}

	internal class RemoteMediaInfo : IRemoteMediaInfo, IComObjectAlive, IComObjectRegistration, IDisposable
	{
		private bool disposed;

		public ComRegistrationConnectionType ConnectionType
		{
			get { return ComRegistrationConnectionType.Local; }
		}

		public int IsAlive()
		{
			return disposed ? COMHelper.E_FAIL : COMHelper.S_OK;
		}

		public void Dispose()
		{
			disposed = true;
		}

		public IMediaFileInfo GetMediaInfo(string fileName, IFileProvider fileProvider, FILE_TYPE fileType, DEC_MODEL model)
		{
			string path = FFmpeg.ToTempFile(fileName, fileProvider);
			try
			{
				Dictionary<string, string> facts = FFmpeg.Probe(path);
				return facts == null ? null : new MediaFileInfo(facts);
			}
			finally
			{
				File.Delete(path);
			}
		}

		public IMarshalBitmapData GetThumbnail(string fileName, IFileProvider fileProvider, int width, int height, DEC_MODEL model, ref double position)
		{
			string path = FFmpeg.ToTempFile(fileName, fileProvider), image = FFmpeg.TempFile(".png");
			try
			{
				using (System.Diagnostics.Process process = FFmpeg.Start("ffmpeg", string.Format(
					"-v error -nostdin -y -ss {0} -i \"{1}\" -frames:v 1 -vf scale={2}:{3} \"{4}\"", FFmpeg.Format(position), path, width, height, image)))
				{
					process.StandardOutput.ReadToEnd();
					process.WaitForExit();
					if (process.ExitCode != 0 || !File.Exists(image))
						return null;
				}
				return new BitmapData(File.ReadAllBytes(image));
			}
			finally
			{
				File.Delete(path);
				File.Delete(image);
			}
		}

		private class BitmapData : IMarshalBitmapData
		{
			private readonly byte[] png;

			public BitmapData(byte[] png)
			{
				this.png = png;
			}

			public Bitmap ToBitmap()
			{
				using (Image image = Image.FromStream(new MemoryStream(png)))
				{
					return new Bitmap(image);
				}
			}
		}
	}
}
