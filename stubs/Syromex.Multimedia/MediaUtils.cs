// Stand-in for the maker's multimedia SDK, which can't be had: the media types, encoder enums and
// FourCC helpers that the library calls.
using System;
using System.Text;

namespace Syromex.Multimedia
{
	[Flags]
	public enum MediaType
	{
		Unknown = 0,
		Video = 1,
		Audio = 2,
		Image = 4,
		Others = 8
	}

	/// <summary>
	/// How the converter and the analyser pick a decoder.
	/// </summary>
	public enum DEC_MODEL
	{
		DEC_DEFAULT,
		DEC_AUTO
	}

	public enum EPVideoResizeStyle
	{
		Normal
	}

	public enum EPVideoInterpolationStyle
	{
	}

	public enum EPTVNorm
	{
	}

	public enum EPMPEGFormat
	{
	}

	public static class MediaUtils
	{
		public static readonly uint CompressionYV12 = MakeFourCC("YV12");

		/// <summary>
		/// Packs up to four characters, the first in the low byte; null or "" gives 0.
		/// </summary>
		public static uint MakeFourCC(string fourCC)
		{
			uint value = 0;
			for (int i = 0; fourCC != null && i < Math.Min(4, fourCC.Length); i++)
				value |= (uint)(byte)fourCC[i] << (8 * i);
			return value;
		}

		/// <summary>
		/// The characters of a FourCC up to its first zero byte; 0 gives "".
		/// </summary>
		public static string StringFromFourCC(uint fourCC)
		{
			StringBuilder sb = new StringBuilder(4);
			for (; fourCC != 0; fourCC >>= 8)
				sb.Append((char)(fourCC & 0xFF));
			return sb.ToString();
		}
	}
}
