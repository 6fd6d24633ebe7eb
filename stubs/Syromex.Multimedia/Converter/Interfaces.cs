// Stand-in for the maker's out-of-process media converter, which can't be had: the types that
// the library's conversion calls. RemoteMediaConverter.cs does the work with ffmpeg.
using System;
using ZALRELIN.Device;

namespace Syromex.Multimedia.Converter
{
	public enum AspectRatio
	{
		Auto
	}

	public enum MediaEncodingStep
	{
		Step_FrameConvert,
		Step_CreateMPG1,
		Step_STOP,
		Step_ERROR,
		Step_ERROR_OUTOFMEMORY,
		Step_DONE
	}

	/// <summary>
	/// Told of the converter's progress; a result of -1 from a progress step aborts the run.
	/// </summary>
	public interface IMediaConvertProgress
	{
		int OnProgress(MediaEncodingStep step, int progress, int progressMax);
	}

	public interface IMediaVideoInfo
	{
		int Width { get; }
		int Height { get; }
	}

	public interface IConvertSource
	{
		/// <summary>
		/// Seconds.
		/// </summary>
		double TimeLength { get; }

		/// <summary>
		/// Null when the source has no video.
		/// </summary>
		IMediaVideoInfo VideoInfo { get; }
	}

	public interface IConvertSources
	{
		int Count { get; }
		IConvertSource this[int index] { get; }
		IConvertSource Add(string fileName, DEC_MODEL model, double startOffset);
		IConvertSource Add(string name, IFileProvider provider, DEC_MODEL model, double startOffset);
	}

	public interface IVideoEncodeParams
	{
		uint FourCC { get; set; }
		double FrameRate { get; set; }
		uint Compression { get; set; }
		int BitsDepth { get; set; }
		int Bitrate { get; set; }
		int MaxBitrate { get; set; }
		bool UseVBR { get; set; }
		int Width { get; set; }
		int Height { get; set; }
		EPVideoInterpolationStyle InterpolationMode { get; set; }
		EPVideoResizeStyle ZoomMode { get; set; }
		EPTVNorm Norm { get; set; }
		EPMPEGFormat MpegFormat { get; set; }
		AspectRatio Aspect { get; set; }
		bool FieldEnc { get; set; }
	}

	public interface IAudioEncodeParams
	{
		uint FourCC { get; set; }
		int SampleRate { get; set; }
		int Bitrate { get; set; }
		int MaxBitrate { get; set; }
		bool UseVBR { get; set; }
		int Channels { get; set; }
		int BitsPerSample { get; set; }
	}

	public interface IMediaEncodeParams
	{
		uint FileFourCC { get; set; }
		bool UseTwoPass { get; set; }
		bool DisableVideo { get; set; }
		bool DisableAudio { get; set; }
		IVideoEncodeParams VideoEncodeParams { get; }
		IAudioEncodeParams AudioEncodeParams { get; }

		/// <summary>
		/// Bytes the output is expected to take, from the bitrates and the length.
		/// </summary>
		long EstimateDiskSpace { get; }
	}

	/// <summary>
	/// The part of the sources to convert, in seconds.
	/// </summary>
	public class EncodeClipTime
	{
		public EncodeClipTime(double startTime, double length)
		{
			StartTime = startTime;
			Length = length;
		}

		public double StartTime { get; private set; }
		public double Length { get; private set; }
	}

	/// <summary>
	/// Fade lengths in seconds; 0 is no fade.
	/// </summary>
	public class FadeParams
	{
		public double FadeInLength { get; set; }
		public double FadeOutLength { get; set; }
	}

	/// <summary>
	/// Output storage that writes the converted file through an IFileConsumer.
	/// </summary>
	public class FileDirectoryConsumer
	{
		public FileDirectoryConsumer(IFileConsumer consumer)
		{
			Consumer = consumer;
		}

		public IFileConsumer Consumer { get; private set; }
	}

	public interface IRemoteMediaConverter
	{
		IMediaConvertProgress Progress { get; set; }
		string OutputFile { get; set; }
		FileDirectoryConsumer OutputStorage { get; set; }
		IConvertSources Sources { get; }
		EncodeClipTime ClipTime { get; set; }
		FadeParams FadeParams { get; }
		IMediaEncodeParams EncodeParams { get; }
		int Start();
		int Stop();
		int Pause();
		int Resume();
	}

	public static class RemoteMediaConverterHelper
	{
		public static IRemoteMediaConverter CreateInstance()
		{
			return new RemoteMediaConverter();
		}
	}
}
