/*
 * Decodes HEIC/HEIF images through a native heif library and turns the result into GDI+ bitmaps or
 * re-encoded files. A decode fills an ImageData record that points at native pixel and EXIF
 * memory. Each converting method copies or saves from that record, applies the stored rotation,
 * then passes it to FreeImageData in a finally block. Stream input goes through read and seek
 * callbacks bound to a managed Stream, while file input passes the path straight to the library.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.IO;
using ZALRELIN.Common;
using ZALRELIN.Device;

namespace ZALRELIN.Conversion
{
	/// <summary>
	/// HEIF图片转换实现。
	/// </summary>
	public static class HEIF
	{
#region DLLImport
		/// <summary>
		/// 将HEIC格式的图片文件解码到HEIC解码数据结构中。
		/// </summary>
		/// <param name="heifPath">输入的图片文件路径</param>
		/// <param name="format">从ImageData中可以获得的图像格式</param>
		/// <param name="imageData">输出的HEIC格式的图像信息</param>
		[DllImport("heif", CallingConvention = CallingConvention.StdCall)]
		public static extern bool DecodeImageData(string heifPath, HEIFPixelFormat format, out ImageData imageData);

		/// <summary>
		/// Stream-based decode: the library pulls bytes through the two callbacks, and the handle
		/// argument is only passed back to them.
		/// </summary>
		[DllImport("heif", CallingConvention = CallingConvention.StdCall)]
		private static extern bool DecodeImageData2(IntPtr hstream, HEIFPixelFormat format, ReadStreamProc readproc, SeekStreamProc seekproc, out ImageData imageData);

		/// <summary>
		/// 释放HEIF所使用的内存
		/// </summary>
		/// <param name="imageData"></param>
		/// <returns></returns>
		[DllImport("heif", CallingConvention = CallingConvention.StdCall)]
		public static extern bool FreeImageData(ImageData imageData);
#endregion

		/// <summary>
		/// Two block-copy entry points; MoveMemory picks the Kernel32 one or the libc one at run
		/// time.
		/// </summary>
		[DllImport("Kernel32.dll", SetLastError = false)]
		static extern void RtlMoveMemory(IntPtr dest, IntPtr src, int size);

		[DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr memmove(IntPtr dst, IntPtr src, int len);

#region ImageData
		/// <summary>
		/// 解码所返回的ImageData结构
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class ImageData
		{
			/// <summary>
			/// The sequential layout must mirror the native struct, so fields must not be reordered
			/// or retyped. bits and ExifData point into library-owned memory that is valid only
			/// until FreeImageData.
			/// </summary>
			public int Width;
			public int Height;
			public int Stride;
			public HEIFPixelFormat format;
			public int rotation;
			public IntPtr bits;
			public int ExifSize;
			public IntPtr ExifData;
			/// <summary>
			/// 将PixelFormat转换到当前图像Stride的PixelFormat
			/// </summary>
			/// <returns>返回PixelFormat</returns>
			public PixelFormat ToPixelFormat()
			{
				// Maps only the two known formats; anything else gives PixelFormat.Undefined.
				switch (format)
				{
					case HEIFPixelFormat.RGB24:
						{
							return PixelFormat.Format24bppRgb;
						}

					case HEIFPixelFormat.ARGB32:
						{
							return PixelFormat.Format32bppArgb;
						}
				}

				return PixelFormat.Undefined;
			}

			/// <summary>
			/// 转换成BitmapData
			/// </summary>
			/// <returns></returns>
			public BitmapData ToBitmapData()
			{
				// Points Scan0 at the native buffer without copying and leaves PixelFormat unset,
				// so the result is usable only until FreeImageData runs.
				BitmapData bitmapData = new BitmapData();
				bitmapData.Width = this.Width;
				bitmapData.Height = this.Height;
				bitmapData.Stride = this.Stride;
				bitmapData.Scan0 = this.bits;

				return bitmapData;
			}
		}

		/// <summary>
		/// HEIF图像格式
		/// </summary>
		public enum HEIFPixelFormat
		{
			/// <summary>
			/// RGB图像格式
			/// </summary>
			RGB24 = 1,
			/// <summary>
			/// RGBA图像格式
			/// </summary>
			ARGB32,
		}
#endregion

#region Unmanaged Function
		/// <summary>
		/// Read fills at most count bytes into buffer, marshalled back as an out array sized by the
		/// third parameter, and returns the number read. Seek returns the new stream position.
		/// </summary>
		private delegate int ReadStreamProc(IntPtr hstream, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2), Out] byte[] buffer, int count);
		private delegate long SeekStreamProc(IntPtr hstream, long offset, int origin);
#endregion

		/// <summary>
		/// HEIC格式解码的操作类
		/// </summary>
		class StreamCallbacks
		{
			private Stream stream;

			public StreamCallbacks(Stream stream)
			{
				// 初始化
				this.stream = stream;
			}

			#region Unmanaged Function
			/// <summary>
			/// origin is cast straight to SeekOrigin, so the values 0, 1 and 2 map to Begin,
			/// Current and End.
			/// </summary>
			public long SeekStream(IntPtr hstream, long offset, int origin)
			{
				return stream.Seek(offset, (SeekOrigin)origin);
			}

			/// <summary>
			/// Always fills from the start of buffer; a return of 0 means the stream has ended.
			/// </summary>
			public int ReadStream(IntPtr hstream, byte[] buffer, int count)
			{
				return stream.Read(buffer, 0, count);
			}
			#endregion
		}



		/// <summary>
		/// 根据stream产生图像
		/// </summary>
		/// <param name="stream"></param>
		/// <returns></returns>
		public static bool DecodeImageData(Stream stream, HEIFPixelFormat format, out ImageData imageData)
		{
			// The stream must support Seek for SeekStream to work; ConvertTo(IFileProvider, ...)
			// wraps its source in FullBufferedStream before reaching here.
			StreamCallbacks reader = new StreamCallbacks(stream);

			ReadStreamProc readproc = new ReadStreamProc(reader.ReadStream);
			SeekStreamProc seekproc = new SeekStreamProc(reader.SeekStream);
			return DecodeImageData2(IntPtr.Zero, format, readproc, seekproc, out imageData);
		}

		public static Bitmap ImageFromFile(string fileName)
		{
			Bitmap bitmap = null;
			ImageData theData;
			// If the decode fails, null is returned and FreeImageData is not called.
			if (DecodeImageData(fileName, HEIFPixelFormat.ARGB32, out theData))
			{
				try
				{
					// The bitmap owns its own pixels, so the native data is copied in and can be
					// freed right after. The copy is one block of Stride * Height bytes; for
					// example, 100x50 ARGB with Stride 400 copies 20000 bytes.
					bitmap = new Bitmap(theData.Width, theData.Height, theData.ToPixelFormat());
					BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, theData.Width, theData.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
					MoveMemory(bitmapData.Scan0, theData.bits, theData.Stride * theData.Height);
					bitmap.UnlockBits(bitmapData);
					RotationImage(bitmap, theData.rotation);
				}
				finally
				{
					// Runs even if copying throws; the exception then propagates, whereas
					// ImageFromStream logs it instead.
					FreeImageData(theData);
				}
			}
			return bitmap;
		}

		/// <summary>
		/// 根据文件名判断是否是HEIC
		/// </summary>
		/// <param name="fileName">只支持文件后缀为.heic与.heif文件</param>
		/// <returns></returns>
		public static bool IsHEICFile(string fileName)
		{
			// The extension comes without the dot, so "photo.HeIc" gives "HeIc", which matches
			// case-insensitively.
			string extension = UnixPath.GetExtensionWithoutDot(fileName);
			return IsHEICFileExtension(extension);
		}

		/// <summary>
		/// 根据文件后缀名判断是否是HEIC
		/// </summary>
		/// <param name="extension">只支持文件后缀为.heic与.heif文件</param>
		/// <returns></returns>
		public static bool IsHEICFileExtension(string extension)
		{
			// 检查拓展名是否是.HEIC或者.HEIF。
			return !string.IsNullOrEmpty(extension) &&
				       (string.Equals(extension, "HEIC", StringComparison.OrdinalIgnoreCase) ||
				        string.Equals(extension, "HEIF", StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// 根据stream产生图像
		/// </summary>
		/// <param name="stream"></param>
		/// <returns></returns>
		public static Bitmap ImageFromStream(Stream stream, string fileName)
		{
			string extension = UnixPath.GetExtensionWithoutDot(fileName);
			// A null or empty name, or any extension other than HEIC or HEIF, returns null without
			// reading the stream.
			if (!string.IsNullOrEmpty(fileName))
			{
				// 检查拓展名是否是.HEIC或者.HEIF。
				if (IsHEICFileExtension(extension))
				{
					return ImageFromStream(stream);
				}
			}

			return null;
		}

		public static Bitmap ImageFromStream(Stream stream)
		{
			Bitmap bitmap = null;
			// Starts as null so the finally block can tell whether the decode produced data to
			// free.
			ImageData theData = null;
			try
			{
				if (DecodeImageData(stream, HEIFPixelFormat.ARGB32, out theData))
				{
					bitmap = new Bitmap(theData.Width, theData.Height, theData.ToPixelFormat());
					BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, theData.Width, theData.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
					MoveMemory(bitmapData.Scan0, theData.bits, theData.Stride * theData.Height);
					bitmap.UnlockBits(bitmapData);
					RotationImage(bitmap, theData.rotation);
				}
			}
			catch (Exception e)
			{
				// Errors are logged and not rethrown, so callers see failure only through the
				// returned bitmap.
				Loger.Write(e);
			}
			finally
			{
				if (theData != null)
				{
					FreeImageData(theData);
				}
			}
			return bitmap;
		}

		public static bool ConvertTo(string fileName, string destFileName, ImageFormat imageFormat)
		{
			bool result = false;

			// heic convert to bmp or jpeg
			ImageData theData;
			if (DecodeImageData(fileName, HEIFPixelFormat.ARGB32, out theData))
			{
				try
				{
					// This Bitmap constructor wraps the native pixels without copying. RotateFlip
					// and Save both work on that buffer, and the using block must end before
					// FreeImageData runs in finally.
					using (Bitmap image = new Bitmap(theData.Width, theData.Height,
						theData.Stride, theData.ToPixelFormat(), theData.bits))
					{
						RotationImage(image, theData.rotation);
						image.Save(destFileName, imageFormat);
					}
				}
				finally
				{
					FreeImageData(theData);
				}

				// Reached only after a successful decode and save; a save failure propagates after
				// the native data is freed.
				result = true;
			}

			return result;
		}

		public static bool ConvertTo(IFileProvider source, IFileConsumer dest, ImageFormat imageFormat)
		{
			// The source is fully buffered so the seek callback gets a seekable stream. Both
			// streams are disposed when the conversion returns.
			using (Stream stream = FullBufferedStream.Buffered(source.OpenRead(FileOptions.RandomAccess)))
			{
				using (Stream destStream = dest.Create())
				{
					return ConvertTo(stream, destStream, imageFormat);
				}
			}
		}

		/// <summary>
		/// 从stream转换到destStream
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="destStream"></param>
		/// <param name="imageFormat"></param>
		/// <returns></returns>
		public static bool ConvertTo(Stream stream, Stream destStream, ImageFormat imageFormat)
		{
			bool result = false;

			// heic convert to bmp or jpeg
			ImageData theData = null;
			try
			{
				if (DecodeImageData(stream, HEIFPixelFormat.ARGB32, out theData))
				{
					using (Bitmap image = new Bitmap(theData.Width, theData.Height,
						theData.Stride, theData.ToPixelFormat(), theData.bits))
					{
						RotationImage(image, theData.rotation);
						image.Save(destStream, imageFormat);
					}

					result = true;
				}
			}
			catch (Exception e)
			{
				// Decode or save errors are logged and reported as false.
				Loger.Write(e);
			}
			finally
			{
				if (theData != null)
				{
					FreeImageData(theData);
				}
			}

			return result;
		}

		/// <summary>
		/// 根据旋转角度旋转图像
		/// </summary>
		/// <param name="image"></param>
		/// <param name="rotation"></param>
		private static void RotationImage(Image image, int rotation)
		{
			// rotation % 360 turns 450 into 90, but negative angles and non-multiples of 90 fall
			// to the default case and leave the image unturned. Each case turns the image
			// counter-clockwise by the stored angle: 90 applies a 270-degree clockwise turn, and
			// 270 applies a 90-degree one.
			switch (rotation % 360)
			{
				case 90:
					{
						image.RotateFlip(RotateFlipType.Rotate270FlipNone);
						break;
					}
				case 180:
					{
						image.RotateFlip(RotateFlipType.Rotate180FlipNone);
						break;
					}
				case 270:
					{
						image.RotateFlip(RotateFlipType.Rotate90FlipNone);
						break;
					}
				default:
					break;
			}
		}

		private static void MoveMemory(IntPtr dest, IntPtr src, int size)
		{
			// PlatformID values below Unix are the Windows family (Win32S, Win32Windows, Win32NT,
			// WinCE); Unix, Xbox and MacOSX use libc memmove.
			if (Environment.OSVersion.Platform < PlatformID.Unix)
			{
				RtlMoveMemory(dest, src, size);
			}
			else
			{
				memmove(dest, src, size);
			}
		}
	}
}
