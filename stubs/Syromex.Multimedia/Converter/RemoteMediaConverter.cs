// Stand-in for the maker's out-of-process media converter, which can't be had: it converts with
// ffmpeg in a background process and reports through IMediaConvertProgress.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Syromex.COM;
using ZALRELIN.Device;

namespace Syromex.Multimedia.Converter
{
	/// <summary>
	/// Converts its sources by running one ffmpeg process and reporting through Progress. Start
	/// writes to OutputFile, or to a temporary file when OutputStorage is set. Its arguments take
	/// the sources as inputs in start-offset order, scale and resample each where sizes or rates
	/// are set, join them with concat, add the fades, and cut the clip with -ss and -t; codec and
	/// container names come from the FourCC tables. A background thread reads ffmpeg's out_time_us
	/// lines and reports them in tenths of a second, killing the process when the listener returns
	/// -1. After exit it copies a successful temporary output into OutputStorage and deletes that
	/// file, then reports STOP, DONE after a final full progress, or ERROR. Start fails when
	/// disposed, without sources, when ffmpeg cannot start, or once a process has been set, since
	/// nothing clears it; Pause and Resume send STOP and CONT through the kill command, and Dispose
	/// stops and deletes temporary source copies.
	/// </summary>
	internal class RemoteMediaConverter : IRemoteMediaConverter, IComObjectAlive, IDisposable
	{
		private static readonly Dictionary<string, string> codecs = new Dictionary<string, string>
		{
			{ "H264", "libx264" }, { "AVC ", "libx264" }, { "AAC ", "aac" }, { "MP3 ", "libmp3lame" }
		};
		private static readonly Dictionary<string, string> containers = new Dictionary<string, string>
		{
			{ "AVC ", "mp4" }, { "MP3 ", "mp3" }
		};

		private readonly SourceList sources = new SourceList();
		private readonly MediaEncodeParams encodeParams;
		private Process process;
		private volatile bool stopped;
		private bool disposed;

		public RemoteMediaConverter()
		{
			encodeParams = new MediaEncodeParams(this);
			FadeParams = new FadeParams();
		}

		public IMediaConvertProgress Progress { get; set; }
		public string OutputFile { get; set; }
		public FileDirectoryConsumer OutputStorage { get; set; }
		public EncodeClipTime ClipTime { get; set; }
		public FadeParams FadeParams { get; private set; }

		public IConvertSources Sources
		{
			get { return sources; }
		}

		public IMediaEncodeParams EncodeParams
		{
			get { return encodeParams; }
		}

		/// <summary>
		/// Seconds of output: the sources placed at their start offsets, cut to the clip.
		/// </summary>
		internal double Length
		{
			get
			{
				double total = sources.Items.Select(s => s.StartOffset + s.TimeLength).DefaultIfEmpty(0).Max();
				if (ClipTime != null)
					total = Math.Max(0, Math.Min(ClipTime.Length, total - ClipTime.StartTime));
				return total;
			}
		}

		public int Start()
		{
			if (disposed || process != null || sources.Count == 0)
				return COMHelper.E_FAIL;
			string output = OutputStorage != null ? FFmpeg.TempFile(OutputExtension()) : OutputFile;
			try
			{
				process = FFmpeg.Start("ffmpeg", BuildArguments(output));
			}
			catch (Exception)
			{
				return COMHelper.E_FAIL;
			}
			Process running = process;
			Thread watcher = new Thread(() => Watch(running, output));
			watcher.IsBackground = true;
			watcher.Start();
			return COMHelper.S_OK;
		}

		public int Stop()
		{
			stopped = true;
			Kill();
			return COMHelper.S_OK;
		}

		public int Pause()
		{
			return Signal("STOP");
		}

		public int Resume()
		{
			return Signal("CONT");
		}

		public int IsAlive()
		{
			return disposed ? COMHelper.E_FAIL : COMHelper.S_OK;
		}

		public void Dispose()
		{
			disposed = true;
			Stop();
			sources.Dispose();
		}

		/// <summary>
		/// Only kills: Watch alone waits for the process, since two threads waiting on it fail
		/// under Mono.
		/// </summary>
		private void Kill()
		{
			try
			{
				if (process != null && !process.HasExited)
					process.Kill();
			}
			catch (InvalidOperationException)
			{
			}
		}

		private int Signal(string signal)
		{
			if (process == null || process.HasExited)
				return COMHelper.E_FAIL;
			using (Process kill = Process.Start("kill", string.Format("-{0} {1}", signal, process.Id)))
			{
				kill.WaitForExit();
				return kill.ExitCode == 0 ? COMHelper.S_OK : COMHelper.E_FAIL;
			}
		}

		private int Report(MediaEncodingStep step, int progress, int progressMax)
		{
			IMediaConvertProgress listener = Progress;
			return listener == null ? 0 : listener.OnProgress(step, progress, progressMax);
		}

		/// <summary>
		/// Follows ffmpeg's progress lines until it ends, then delivers the output and reports
		/// DONE, ERROR, or STOP when stopped or aborted by the listener.
		/// </summary>
		private void Watch(Process running, string output)
		{
			// Progress is counted in tenths of a second, so that a caller's percent stays in int.
			int total = Math.Max(1, (int)(Length * 10));
			bool aborted = false;
			string line;
			while ((line = running.StandardOutput.ReadLine()) != null)
			{
				long micros;
				if (!aborted && line.StartsWith("out_time_us=") && long.TryParse(line.Substring(12), out micros) && micros >= 0)
				{
					if (Report(MediaEncodingStep.Step_FrameConvert, (int)Math.Min(total, micros / 100000), total) == -1)
					{
						aborted = true;
						Kill();
					}
				}
			}
			running.WaitForExit();
			bool succeeded = running.ExitCode == 0 && !aborted && !stopped;
			if (OutputStorage != null)
			{
				try
				{
					if (succeeded)
					{
						using (Stream target = OutputStorage.Consumer.Create())
						using (Stream source = File.OpenRead(output))
						{
							source.CopyTo(target);
						}
					}
				}
				catch (Exception)
				{
					succeeded = false;
				}
				File.Delete(output);
			}
			if (aborted || stopped)
			{
				Report(MediaEncodingStep.Step_STOP, 0, 0);
			}
			else if (succeeded)
			{
				Report(MediaEncodingStep.Step_FrameConvert, total, total);
				Report(MediaEncodingStep.Step_DONE, 0, 0);
			}
			else
			{
				Report(MediaEncodingStep.Step_ERROR, 0, 0);
			}
		}

		private string OutputExtension()
		{
			string extension = Path.GetExtension(OutputFile ?? string.Empty);
			string container;
			if (string.IsNullOrEmpty(extension) && containers.TryGetValue(MediaUtils.StringFromFourCC(encodeParams.FileFourCC), out container))
				extension = "." + container;
			return extension;
		}

		private static string Lookup(Dictionary<string, string> map, uint fourCC)
		{
			string value;
			return map.TryGetValue(MediaUtils.StringFromFourCC(fourCC), out value) ? value : null;
		}

		/// <summary>
		/// The sources are joined one after another by the concat filter, then faded; the clip
		/// is cut from the result.
		/// </summary>
		private string BuildArguments(string output)
		{
			List<Source> items = sources.Items.OrderBy(s => s.StartOffset).ToList();
			IVideoEncodeParams v = encodeParams.VideoEncodeParams;
			IAudioEncodeParams a = encodeParams.AudioEncodeParams;
			bool video = !encodeParams.DisableVideo && items.All(s => s.VideoInfo != null);
			bool audio = !encodeParams.DisableAudio && items.All(s => s.HasAudio);
			double start = ClipTime != null ? ClipTime.StartTime : 0;

			StringBuilder args = new StringBuilder("-y -v error -nostdin -progress pipe:1 ");
			StringBuilder filter = new StringBuilder();
			StringBuilder join = new StringBuilder();
			for (int i = 0; i < items.Count; i++)
			{
				args.AppendFormat("-i \"{0}\" ", items[i].Path);
				if (video)
				{
					filter.AppendFormat("[{0}:v:0]{1}[v{0}];", i, Chain("null",
						v.Width > 0 && v.Height > 0 ? string.Format("scale={0}:{1}", v.Width, v.Height) : null, "setsar=1",
						v.FrameRate > 0 ? "fps=" + FFmpeg.Format(v.FrameRate) : null));
					join.AppendFormat("[v{0}]", i);
				}
				if (audio)
				{
					filter.AppendFormat("[{0}:a:0]{1}[a{0}];", i, a.SampleRate > 0 ? "aresample=" + a.SampleRate : "anull");
					join.AppendFormat("[a{0}]", i);
				}
			}
			filter.Append(join).AppendFormat("concat=n={0}:v={1}:a={2}{3}{4}", items.Count, video ? 1 : 0, audio ? 1 : 0,
				video ? "[vc]" : "", audio ? "[ac]" : "");
			if (video)
				filter.AppendFormat(";[vc]{0}[vo]", Fades("null", "fade", start));
			if (audio)
				filter.AppendFormat(";[ac]{0}[ao]", Fades("anull", "afade", start));
			args.AppendFormat("-filter_complex \"{0}\" ", filter);

			if (ClipTime != null)
				args.AppendFormat("-ss {0} -t {1} ", FFmpeg.Format(ClipTime.StartTime), FFmpeg.Format(ClipTime.Length));
			if (video)
			{
				args.Append("-map [vo] ");
				string codec = Lookup(codecs, v.FourCC);
				if (codec != null)
					args.AppendFormat("-c:v {0} ", codec);
				if (v.Bitrate > 0)
					args.AppendFormat("-b:v {0} ", v.Bitrate);
				if (v.UseVBR && v.MaxBitrate > 0)
					args.AppendFormat("-maxrate {0} -bufsize {0} ", v.MaxBitrate);
				if (v.Compression == MediaUtils.CompressionYV12)
					args.Append("-pix_fmt yuv420p ");
			}
			if (audio)
			{
				args.Append("-map [ao] ");
				string codec = Lookup(codecs, a.FourCC);
				if (codec != null)
					args.AppendFormat("-c:a {0} ", codec);
				if (a.Bitrate > 0)
					args.AppendFormat("-b:a {0} ", a.Bitrate);
				if (a.Channels > 0)
					args.AppendFormat("-ac {0} ", a.Channels);
			}
			string container = Lookup(containers, encodeParams.FileFourCC);
			if (container != null)
				args.AppendFormat("-f {0} ", container);
			args.AppendFormat("\"{0}\"", output);
			return args.ToString();
		}

		private string Fades(string none, string fade, double start)
		{
			double length = Length;
			return Chain(none,
				FadeParams.FadeInLength > 0 ? string.Format("{0}=t=in:st={1}:d={2}", fade, FFmpeg.Format(start), FFmpeg.Format(FadeParams.FadeInLength)) : null,
				FadeParams.FadeOutLength > 0 ? string.Format("{0}=t=out:st={1}:d={2}", fade, FFmpeg.Format(start + length - FadeParams.FadeOutLength), FFmpeg.Format(FadeParams.FadeOutLength)) : null);
		}

		private static string Chain(string none, params string[] filters)
		{
			string chain = string.Join(",", filters.Where(f => f != null).ToArray());
			return chain.Length > 0 ? chain : none;
		}

		private class Source : IConvertSource, IMediaVideoInfo
		{
			public Source(string path, double startOffset, bool temporary)
			{
				Path = path;
				StartOffset = startOffset;
				Temporary = temporary;
				Dictionary<string, string> facts = FFmpeg.Probe(path);
				TimeLength = FFmpeg.GetDouble(facts, "format.duration");
				string stream = FFmpeg.FindStream(facts, "video");
				HasVideo = stream != null;
				Width = (int)FFmpeg.GetDouble(facts, stream + "width");
				Height = (int)FFmpeg.GetDouble(facts, stream + "height");
				HasAudio = FFmpeg.FindStream(facts, "audio") != null;
			}

			public string Path { get; private set; }
			public double StartOffset { get; private set; }
			public bool Temporary { get; private set; }
			public double TimeLength { get; private set; }
			public bool HasVideo { get; private set; }
			public bool HasAudio { get; private set; }
			public int Width { get; private set; }
			public int Height { get; private set; }

			public IMediaVideoInfo VideoInfo
			{
				get { return HasVideo ? this : null; }
			}
		}

		private class SourceList : IConvertSources, IDisposable
		{
			public readonly List<Source> Items = new List<Source>();

			public int Count
			{
				get { return Items.Count; }
			}

			public IConvertSource this[int index]
			{
				get { return Items[index]; }
			}

			public IConvertSource Add(string fileName, DEC_MODEL model, double startOffset)
			{
				Source source = new Source(fileName, startOffset, false);
				Items.Add(source);
				return source;
			}

			/// <summary>
			/// Content that is not a file on disk is copied to a temporary file first.
			/// </summary>
			public IConvertSource Add(string name, IFileProvider provider, DEC_MODEL model, double startOffset)
			{
				Source source = new Source(FFmpeg.ToTempFile(name, provider), startOffset, true);
				Items.Add(source);
				return source;
			}

			public void Dispose()
			{
				foreach (Source source in Items.Where(s => s.Temporary))
					File.Delete(source.Path);
			}
		}

		private class MediaEncodeParams : IMediaEncodeParams
		{
			private readonly RemoteMediaConverter owner;

			public MediaEncodeParams(RemoteMediaConverter owner)
			{
				this.owner = owner;
				VideoEncodeParams = new VideoParams();
				AudioEncodeParams = new AudioParams();
			}

			public uint FileFourCC { get; set; }
			public bool UseTwoPass { get; set; }
			public bool DisableVideo { get; set; }
			public bool DisableAudio { get; set; }
			public IVideoEncodeParams VideoEncodeParams { get; private set; }
			public IAudioEncodeParams AudioEncodeParams { get; private set; }

			public long EstimateDiskSpace
			{
				get
				{
					long bitrate = (DisableVideo ? 0 : VideoEncodeParams.Bitrate) + (DisableAudio ? 0 : AudioEncodeParams.Bitrate);
					return (long)(bitrate / 8 * owner.Length);
				}
			}
		}

		private class VideoParams : IVideoEncodeParams
		{
			public uint FourCC { get; set; }
			public double FrameRate { get; set; }
			public uint Compression { get; set; }
			public int BitsDepth { get; set; }
			public int Bitrate { get; set; }
			public int MaxBitrate { get; set; }
			public bool UseVBR { get; set; }
			public int Width { get; set; }
			public int Height { get; set; }
			public EPVideoInterpolationStyle InterpolationMode { get; set; }
			public EPVideoResizeStyle ZoomMode { get; set; }
			public EPTVNorm Norm { get; set; }
			public EPMPEGFormat MpegFormat { get; set; }
			public AspectRatio Aspect { get; set; }
			public bool FieldEnc { get; set; }
		}

		private class AudioParams : IAudioEncodeParams
		{
			public uint FourCC { get; set; }
			public int SampleRate { get; set; }
			public int Bitrate { get; set; }
			public int MaxBitrate { get; set; }
			public bool UseVBR { get; set; }
			public int Channels { get; set; }
			public int BitsPerSample { get; set; }
		}
	}
}
