/*
 * Defines the settings for a conversion, plus a plain property-bag class that can be built empty,
 * from encode parameters, by copying another settings object, or from XML. The XML constructor and
 * SaveToXml use the same attribute names and invariant-culture numbers, so values written on one
 * locale parse on another. The encode parameters are stored in a child element named EncodeParams.
 */
using System;
using System.Xml;
using System.Globalization;
using ZALRELIN.Device;

namespace ZALRELIN.Conversion {
	public interface IConvertSettings {
		IEncodeParams EncodeParams { get; }
		string OutputLocation { get; set; }
		bool OpenFolderOnComplete { get; set; }
		bool DeleteOriginalFile { get; set; }
		bool AddToITunes { get; set; }
		bool Merge { get; set; }
		string MergedFilename { get; set; }

		double ClipStartTime { get; set; }
		double ClipLength { get; set; }

		double FadeInLength { get; set; }
		double FadeOutLength { get; set; }
	}

	public class ConvertSettings : IConvertSettings {
		public ConvertSettings() {
			this.EncodeParams = new EPEncodeParams();
		}

		/// <summary>
		/// A positive MaxDuration becomes a clip from 0 of that length; for example, 90 s gives
		/// ClipLength 90, which ConversionTaskItem applies because it is above 0.
		/// </summary>
		public ConvertSettings(IEncodeParams encodeParams) {
			EncodeParams = encodeParams;
			if(encodeParams.MaxDuration > TimeSpan.Zero) {
				this.ClipStartTime = 0;
				this.ClipLength = encodeParams.MaxDuration.TotalSeconds;
			}
		}

		/// <summary>
		/// EncodeParams is taken from Clone() rather than shared by reference. Every other value is
		/// copied as is.
		/// </summary>
		public ConvertSettings(IConvertSettings source) {
			EncodeParams = (IEncodeParams)source.EncodeParams.Clone();
			OutputLocation = source.OutputLocation;
			OpenFolderOnComplete = source.OpenFolderOnComplete;
			DeleteOriginalFile = source.DeleteOriginalFile;
			AddToITunes = source.AddToITunes;
			Merge = source.Merge;
			MergedFilename = source.MergedFilename;
			ClipStartTime = source.ClipStartTime;
			ClipLength = source.ClipLength;
			FadeInLength = source.FadeInLength;
			FadeOutLength = source.FadeOutLength;
		}

		/// <summary>
		/// A missing or malformed boolean or number attribute makes bool.Parse or double.Parse
		/// throw. Without an EncodeParams child, EncodeParams stays null.
		/// </summary>
		public ConvertSettings(XmlElement node) {
			OutputLocation = node.GetAttribute("OutputLocation");
			OpenFolderOnComplete = bool.Parse(node.GetAttribute("OpenFolderOnComplete"));
			DeleteOriginalFile = bool.Parse(node.GetAttribute("DeleteOriginalFile"));
			AddToITunes = bool.Parse(node.GetAttribute("AddToITunes"));
			Merge = bool.Parse(node.GetAttribute("Merge"));
			MergedFilename = node.GetAttribute("MergedFileName");
			ClipStartTime = double.Parse(node.GetAttribute("ClipStartTime"), CultureInfo.InvariantCulture);
			ClipLength = double.Parse(node.GetAttribute("ClipLength"), CultureInfo.InvariantCulture);
			FadeInLength = double.Parse(node.GetAttribute("FadeInLength"), CultureInfo.InvariantCulture);
			FadeOutLength = double.Parse(node.GetAttribute("FadeOutLength"), CultureInfo.InvariantCulture);
			XmlElement child = (XmlElement)node.FindChild("EncodeParams");
			if(child != null) {
				EncodeParams = EPEncodeParams.FromXml(child);
			}
		}

		/// <summary>
		/// EncodeParams must be non-null here, and its element is created under node if not already
		/// present.
		/// </summary>
		public void SaveToXml(XmlElement node) {
			node.SetAttribute("OutputLocation", OutputLocation);
			node.SetAttribute("OpenFolderOnComplete", OpenFolderOnComplete.ToString());
			node.SetAttribute("DeleteOriginalFile", DeleteOriginalFile.ToString());
			node.SetAttribute("AddToITunes", AddToITunes.ToString());
			node.SetAttribute("Merge", Merge.ToString());
			node.SetAttribute("MergedFileName", this.MergedFilename);
			node.SetAttribute("ClipStartTime", ClipStartTime.ToString(CultureInfo.InvariantCulture));
			node.SetAttribute("ClipLength", ClipLength.ToString(CultureInfo.InvariantCulture));
			node.SetAttribute("FadeInLength", FadeInLength.ToString(CultureInfo.InvariantCulture));
			node.SetAttribute("FadeOutLength", FadeOutLength.ToString(CultureInfo.InvariantCulture));
			EncodeParams.SaveToXml(node.CheckAddChild("EncodeParams"));
		}

		/// <summary>
		/// Only the constructors, or a subclass, can replace the encode parameters; callers change
		/// them through the object itself.
		/// </summary>
		public IEncodeParams EncodeParams { get; protected set; }
		public string OutputLocation { get; set; }
		public bool OpenFolderOnComplete { get; set; }
		public bool DeleteOriginalFile { get; set; }
		public bool AddToITunes { get; set; }
		public bool Merge { get; set; }
		public string MergedFilename { get; set; }
		public double ClipStartTime { get; set; }
		public double ClipLength { get; set; }
		public double FadeInLength { get; set; }
		public double FadeOutLength { get; set; }
	}
}
