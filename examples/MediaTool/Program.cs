/*
 * Runs as a command-line tool whose exit code is 0 on success, 1 on any failure and 2 on a wrong
 * argument count. After the hash is printed, a HEIC/HEIF input takes its own branch and never
 * reaches the media probe. Any other input is probed, and its video size, or Size.Empty when it
 * has no video stream, picks the encode parameters for the conversion task. Every exception is
 * caught in Main and reported through Fail like the other failures.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Syromex.Multimedia;
using Syromex.Multimedia.MediaInfo;
using ZALRELIN.Common;
using ZALRELIN.Conversion;
using ZALRELIN.Device;
using ZALRELIN.Multimedia;

namespace MediaTool
{
	/// <summary>
	/// Prints a media file's MD5, type and video size, then converts it into the output folder
	/// with the default video settings; a HEIC/HEIF image is converted to JPEG instead.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: mono MediaTool.exe <media file> <output folder>");
				return 2;
			}
			string input = args[0], output = args[1];
			try
			{
				Console.WriteLine("MD5: {0}", HashHelper.ComputeFileMD5(input, false));
				if (HEIF.IsHEICFile(input))
				{
					Directory.CreateDirectory(output);
					string jpeg = Path.Combine(output, Path.GetFileNameWithoutExtension(input) + ".jpg");
					if (!HEIF.ConvertTo(input, jpeg, ImageFormat.Jpeg))
						return Fail("the HEIF image could not be converted");
					Console.WriteLine("Output: {0}", jpeg);
					return 0;
				}

				IMediaFileInfo info;
				MediaType type;
				if (!MediaInfoHelper.GetMediaInfo(null, new FileProvider(input), out info, out type))
					return Fail("not a media file");
				Console.WriteLine("Media type: {0}", type);
				// Stays empty when the file has no default video stream.
				Size size = Size.Empty;
				if (info.DefaultVideoStream != null)
				{
					size = new Size(info.DefaultVideoStream.Width, info.DefaultVideoStream.Height);
					Console.WriteLine("Video size: {0}x{1}", size.Width, size.Height);
				}

				ConvertSettings settings = new ConvertSettings(EPEncodeParams.Build(size, MediaType.Video, MobilePlatformID.Unknown));
				settings.OutputLocation = output;
				// The using block disposes the task on the early Fail returns inside it as well.
				using (ConversionTaskItem task = new ConversionTaskItem(input, settings))
				{
					// Full paths are compared so that a relative and an absolute spelling of the
					// same file still match.
					if (Path.GetFullPath(task.OutputFileName) == Path.GetFullPath(input))
						return Fail("the output would replace the input");
					task.ProgressChanged += (sender, e) => Console.WriteLine("Progress: {0}%", e.ProgressPercentage);
					if (task.Run(null) != TaskCompletedStatus.Successful)
						return Fail("the conversion failed");
					Console.WriteLine("Output: {0}", task.OutputFileName);
				}
				return 0;
			}
			catch (Exception ex)
			{
				return Fail(ex.Message);
			}
		}

		private static int Fail(string message)
		{
			Console.Error.WriteLine("Error: {0}", message);
			return 1;
		}
	}
}
