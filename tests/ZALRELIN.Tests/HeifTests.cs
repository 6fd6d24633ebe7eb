/*
 * Checks the HEIF helpers against a real HEIC that heif-enc encodes from a PNG with a red half and
 * a blue half. The tests cover decoding from a file and from a stream, the name checks, conversion
 * to JPEG and BMP through paths, streams and provider/consumer pairs, and the refusal of non-HEIF
 * bytes. That refusal returns null or false and writes an error through Trace.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;
using ZALRELIN.Conversion;
using ZALRELIN.Device;

namespace ZALRELIN.Tests
{
	public class HeifTests
	{
		/// <summary>
		/// A lossless 64x32 HEIC: red left half, blue right half.
		/// </summary>
		private static string MakeHeic(string dir)
		{
			string png = Path.Combine(dir, "source.png"), heic = Path.Combine(dir, "image.heic");
			using (Bitmap bitmap = new Bitmap(64, 32))
			using (Graphics g = Graphics.FromImage(bitmap))
			{
				g.FillRectangle(Brushes.Red, 0, 0, 32, 32);
				g.FillRectangle(Brushes.Blue, 32, 0, 32, 32);
				bitmap.Save(png, ImageFormat.Png);
			}
			Media.Run("heif-enc", string.Format("-L -o \"{0}\" \"{1}\"", heic, png));
			return heic;
		}

		private static void AssertColours(Bitmap bitmap)
		{
			Assert.Equal(new Size(64, 32), bitmap.Size);
			// (5,5) lies in the red half and (60,20) in the blue half. The thresholds of 240 and
			// 15 allow small colour drift from decoding, and the alpha check requires an opaque
			// pixel.
			Color left = bitmap.GetPixel(5, 5), right = bitmap.GetPixel(60, 20);
			Assert.True(left.R > 240 && left.B < 15 && left.A == 255, left.ToString());
			Assert.True(right.B > 240 && right.R < 15, right.ToString());
		}

		private static void AssertImage(string path, ImageFormat format)
		{
			using (Image image = Image.FromFile(path))
			{
				// RawFormat reflects the encoding actually written, not the file extension.
				Assert.Equal(format, image.RawFormat);
				Assert.Equal(new Size(64, 32), image.Size);
			}
		}

		[Fact]
		public void DecodesFromFileAndStream()
		{
			string heic = MakeHeic(SystemTests.TempDir());
			using (Bitmap bitmap = HEIF.ImageFromFile(heic))
				AssertColours(bitmap);
			using (Stream stream = File.OpenRead(heic))
			using (Bitmap bitmap = HEIF.ImageFromStream(stream, "image.HEIC"))
				AssertColours(bitmap);
			// An empty stream named as a PNG gives null rather than an exception.
			Assert.Null(HEIF.ImageFromStream(new MemoryStream(), "image.png"));
			Assert.True(HEIF.IsHEICFile("a/b.heif"));
			Assert.False(HEIF.IsHEICFile(null));
			Assert.False(HEIF.IsHEICFileExtension("jpg"));
		}

		[Fact]
		public void ConvertsToJpegAndBmp()
		{
			string dir = SystemTests.TempDir();
			string heic = MakeHeic(dir);
			string jpeg = Path.Combine(dir, "file.jpg"), bmp = Path.Combine(dir, "stream.bmp"), consumed = Path.Combine(dir, "consumer.jpg");
			Assert.True(HEIF.ConvertTo(heic, jpeg, ImageFormat.Jpeg));
			AssertImage(jpeg, ImageFormat.Jpeg);
			using (Stream source = File.OpenRead(heic))
			using (Stream target = File.Create(bmp))
				Assert.True(HEIF.ConvertTo(source, target, ImageFormat.Bmp));
			AssertImage(bmp, ImageFormat.Bmp);
			// The provider/consumer overload must produce the same kind of file as the path and
			// stream overloads.
			Assert.True(HEIF.ConvertTo(new FileProvider(heic), new FileConsumer(consumed), ImageFormat.Jpeg));
			AssertImage(consumed, ImageFormat.Jpeg);
		}

		[Fact]
		public void RejectsContentThatIsNotHeif()
		{
			StringWriter log = new StringWriter();
			TextWriterTraceListener listener = new TextWriterTraceListener(log);
			// Trace output is captured in a StringWriter, and the listener is removed in finally
			// so later tests do not write to it.
			Trace.Listeners.Add(listener);
			try
			{
				// Eight arbitrary bytes named .heic must be refused, so a .heic name alone does
				// not get content decoded.
				MemoryStream text = new MemoryStream(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
				Assert.Null(HEIF.ImageFromStream(text, "fake.heic"));
				Assert.False(HEIF.ConvertTo(text, new MemoryStream(), ImageFormat.Jpeg));
			}
			finally
			{
				Trace.Listeners.Remove(listener);
			}
			Assert.Contains("Error", log.ToString());
		}
	}
}
