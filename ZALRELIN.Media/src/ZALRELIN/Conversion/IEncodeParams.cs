/*
 * Read-only view of a conversion's output settings, implemented by EPEncodeParams with settable
 * properties; SaveToXml writes these settings as attributes of an XML element.
 */
using System;
using System.Xml;
using Syromex.Multimedia;

namespace ZALRELIN.Conversion
{
	/// <summary>
	/// The output format of a conversion. FourCCs and numbers are 0 when not set.
	/// </summary>
	public interface IEncodeParams : ICloneable
	{
		uint FileFourCC { get; }
		string FormatExt { get; }
		uint VideoEncoder { get; }
		uint AudioEncoder { get; }
		double FrameRate { get; }
		int VideoBitrate { get; }
		int VideoWidth { get; }
		int VideoHeight { get; }
		/// <summary>
		/// In EPEncodeParams, true only when VideoEncoder is nonzero and VideoWidth or VideoHeight
		/// is 0.
		/// </summary>
		bool KeepOriginalResolution { get; }
		EPVideoResizeStyle ResizeStyle { get; }
		EPVideoInterpolationStyle Interpolation { get; }
		EPTVNorm TVNorm { get; }
		EPMPEGFormat MPEGFormat { get; }
		bool VideoVBR { get; }
		int SampleRate { get; }
		int AudioBitrate { get; }
		int Channel { get; }
		bool AudioVBR { get; }
		TimeSpan MaxDuration { get; }

		void SaveToXml(XmlElement node);
	}
}
