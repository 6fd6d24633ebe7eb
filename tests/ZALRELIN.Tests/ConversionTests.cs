/*
 * Runs ConversionTaskItem end to end on small generated clips and checks the files it writes. Each
 * test builds its input with Media.Video in a fresh temp folder, converts either synchronously
 * with Run(null) or through the scheduler with Wait, and inspects the result with Media.Probe. The
 * cases are each constructor, merging sources, rejected settings and non-media input, and
 * cancelling a running conversion. ExampleTests drives the command-line entry point and checks its
 * exit codes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using Syromex.Multimedia;
using Xunit;
using ZALRELIN.Common;
using ZALRELIN.Conversion;
using ZALRELIN.Device;

namespace ZALRELIN.Tests
{
	public class ConversionTests
	{
		/// <summary>
		/// The tests expect these settings to produce an .mp4 file with H.264 video and AAC audio
		/// at the requested frame size, written under OutputLocation.
		/// </summary>
		private static ConvertSettings VideoSettings(string outputLocation, int width, int height)
		{
			return new ConvertSettings(EPEncodeParams.Build(new Size(width, height), MediaType.Video, MobilePlatformID.Unknown)) { OutputLocation = outputLocation };
		}

		private static void AssertOutput(string path, int width, int height)
		{
			Assert.True(File.Exists(path), path);
			// Probe prints one value per line, and removing carriage returns makes the comparison
			// the same on every line-ending convention. "h264\naac" requires exactly two streams,
			// video first and audio second.
			Assert.Equal("h264\naac", Media.Probe(path, "stream=codec_name").Replace("\r", ""));
			Assert.Equal(width + "\n" + height, Media.Probe(path, "stream=width,height").Replace("\r", ""));
		}

		[Fact]
		public void ConvertsThroughEachConstructor()
		{
			string dir = SystemTests.TempDir();
			string input = Media.Video(dir, "in.avi", 320, 240, 2);
			ConvertSettings settings = VideoSettings(Path.Combine(dir, "out"), 160, 120);

			ConversionTaskItem byPath = new ConversionTaskItem(input, settings);
			int percent = 0;
			// Keeping the maximum means the assert below only needs 100 to have been reported at
			// some point, whatever order the events arrive in.
			byPath.ProgressChanged += (s, e) => percent = Math.Max(percent, e.ProgressPercentage);
			Assert.Equal(TaskCompletedStatus.Successful, byPath.Run(null));
			Assert.Equal(100, percent);
			// The output keeps the input's base name, swaps the extension to mp4 and is placed
			// under OutputLocation.
			Assert.Equal(Path.Combine(dir, "out", "in.mp4"), byPath.OutputFileName);
			AssertOutput(byPath.OutputFileName, 160, 120);

			// The output name follows the name passed to the constructor, "named.avi", and not the
			// provider's own "clip.avi", so the file is named.mp4.
			ConversionTaskItem byName = new ConversionTaskItem(new StreamProvider(new MemoryStream(File.ReadAllBytes(input)), "clip.avi", false), "named.avi", settings);
			Assert.Equal(TaskCompletedStatus.Successful, byName.Run(null));
			AssertOutput(Path.Combine(dir, "out", "named.mp4"), 160, 120);

			string consumed = Path.Combine(dir, "consumer.mp4");
			// With a consumer, the output goes to exactly the consumer's path, not under
			// OutputLocation.
			Assert.Equal(TaskCompletedStatus.Successful, new ConversionTaskItem(new FileProvider(input), new FileConsumer(consumed), settings).Run(null));
			AssertOutput(consumed, 160, 120);

			// The settings object is shared, so this flag only affects the scheduled task that
			// follows. The last assert checks that the input is deleted after a successful
			// conversion.
			settings.DeleteOriginalFile = true;
			ConversionTaskItem scheduled = new ConversionTaskItem(new[] { (IFileProvider)new FileProvider(input) }, new FileConsumer(Path.Combine(dir, "s.mp4")), settings);
			// Wait blocks for up to 60000 ms and must return true, meaning the scheduled task
			// finished within that time.
			Assert.True(scheduled.Wait(60000));
			Assert.Equal(TaskCompletedStatus.Successful, scheduled.Status);
			AssertOutput(scheduled.OutputFileName, 160, 120);
			Assert.False(File.Exists(input));
		}

		[Fact]
		public void MergesSourcesThroughTheScheduler()
		{
			string dir = SystemTests.TempDir();
			List<IFileProvider> sources = new List<IFileProvider>
			{
				new FileProvider(Media.Video(dir, "a.avi", 320, 240, 1)),
				new FileProvider(Media.Video(dir, "b.avi", 320, 240, 2))
			};
			ConvertSettings settings = VideoSettings(dir, 320, 240);
			// With Merge set, the 1 s and 2 s clips become one output. The duration must land near
			// their 3 s sum despite the 0.5 s fade-in, and the 2.8 to 3.3 window leaves room for
			// small timing differences.
			settings.Merge = true;
			settings.FadeInLength = 0.5;
			ConversionTaskItem task = new ConversionTaskItem(sources, new FileConsumer(Path.Combine(dir, "merged.mp4")), settings);
			Assert.True(task.Wait(60000));
			Assert.Equal(TaskCompletedStatus.Successful, task.Status);
			Assert.InRange(double.Parse(Media.Probe(task.OutputFileName, "format=duration"), CultureInfo.InvariantCulture), 2.8, 3.3);
		}

		[Fact]
		public void FailsOnBadParametersAndBadSources()
		{
			string dir = SystemTests.TempDir();
			string input = Media.Video(dir, "in.avi", 320, 240, 1);
			// These parameters set only a FourCC and an extension, with no codecs. Run must return
			// Failed and leave no file at the output name.
			ConvertSettings noCodec = new ConvertSettings(new EPEncodeParams { FileFourCC = MediaUtils.MakeFourCC("AVC "), FormatExt = "mp4" }) { OutputLocation = dir };
			ConversionTaskItem rejected = new ConversionTaskItem(input, noCodec);
			Assert.Equal(TaskCompletedStatus.Failed, rejected.Run(null));
			Assert.False(File.Exists(rejected.OutputFileName));

			// Text content given an .avi extension must still fail, so the extension alone does
			// not get content accepted as media.
			string notMedia = Path.Combine(dir, "text.avi");
			File.WriteAllText(notMedia, "not media");
			ConversionTaskItem bad = new ConversionTaskItem(notMedia, VideoSettings(Path.Combine(dir, "out"), 320, 240));
			Assert.Equal(TaskCompletedStatus.Failed, bad.Run(null));
			Assert.False(File.Exists(bad.OutputFileName));
		}

		[Fact]
		public void CancelEndsARunningConversion()
		{
			string dir = SystemTests.TempDir();
			// A 60 s 640x480 clip keeps the conversion running long enough to be cancelled in the
			// middle.
			string input = Media.Video(dir, "long.avi", 640, 480, 60);
			ConversionTaskItem task = new ConversionTaskItem(input, VideoSettings(Path.Combine(dir, "out"), 640, 480));
			// Before anything has run there is no progress to estimate from, so the remaining time
			// is TimeSpan.MaxValue.
			Assert.Equal(TimeSpan.MaxValue, task.CalcRemainingTime());
			TimeSpan remaining = TimeSpan.Zero;
			task.ProgressChanged += (s, e) =>
			{
				// The Zero check makes the handler act only once: at the first positive progress
				// it records the estimate and cancels. The later InRange assert rules out a zero
				// estimate, which would let it act again.
				if (e.ProgressPercentage > 0 && remaining == TimeSpan.Zero)
				{
					remaining = task.CalcRemainingTime();
					task.Cancel();
				}
			};
			// Cancelling from inside the progress callback makes Run return Cancelled and leaves
			// no partial output file.
			Assert.Equal(TaskCompletedStatus.Cancelled, task.Run(null));
			Assert.InRange(remaining, TimeSpan.FromTicks(1), TimeSpan.FromHours(1));
			Assert.False(File.Exists(task.OutputFileName));
			task.Dispose();
		}
	}
}

namespace ZALRELIN.Tests
{
	public class ExampleTests
	{
		[Fact]
		public void ExampleConvertsAVideoAndRejectsOtherFiles()
		{
			string dir = SystemTests.TempDir();
			string video = Media.Video(dir, "clip.avi", 320, 240, 1), output = Path.Combine(dir, "out");
			// Main returns 0 after converting the video into the output folder, 1 when the input
			// file is missing, and 2 when given no arguments.
			Assert.Equal(0, MediaTool.Program.Main(new[] { video, output }));
			Assert.True(File.Exists(Path.Combine(output, "clip.mp4")));
			Assert.Equal(1, MediaTool.Program.Main(new[] { Path.Combine(dir, "missing.avi"), output }));
			Assert.Equal(2, MediaTool.Program.Main(new string[0]));
		}
	}
}
