/*
 * Checks that EPEncodeParams.Build picks codec, container and bitrate from the media type and
 * frame size. Also checks that EPEncodeParams and ConvertSettings survive cloning, copying and an
 * XML round trip. BaseConfig.Instance is shared by the whole process, so a test that changes its
 * quality must put it back.
 */
using System;
using System.Drawing;
using System.Xml;
using Syromex.Multimedia;
using Xunit;
using ZALRELIN.Configuration;
using ZALRELIN.Conversion;
using ZALRELIN.Device;

namespace ZALRELIN.Tests
{
	public class SettingsTests
	{
		[Fact]
		public void BuildMakesVideoAudioAndImageParams()
		{
			BaseConfig.Instance.Converter.Quality = VideoQuality.Best;
			EPEncodeParams video = EPEncodeParams.Build(new Size(1080, 1920), MediaType.Video, MobilePlatformID.Unknown);
			// Restored straight after Build so that later tests see Standard quality; the returned
			// params already hold the bitrate for Best.
			BaseConfig.Instance.Converter.Quality = VideoQuality.Standard;
			// 9331200 equals 1920 × 1080 × 4.5.
			Assert.Equal(9331200, video.VideoBitrate);
			// The portrait 1080x1920 input comes back with width 1920 and height 1080.
			Assert.Equal(1920, video.VideoWidth);
			Assert.Equal(1080, video.VideoHeight);
			Assert.Equal("AVC ", MediaUtils.StringFromFourCC(video.FileFourCC));
			Assert.Equal("mp4", video.FormatExt);
			// A tiny 10x10 frame still gets 90000, and an empty size gets 230400.
			Assert.Equal(90000, EPEncodeParams.Build(new Size(10, 10), MediaType.Video, MobilePlatformID.Unknown).VideoBitrate);
			Assert.Equal(230400, EPEncodeParams.Build(Size.Empty, MediaType.Video, MobilePlatformID.Unknown).VideoBitrate);

			EPEncodeParams audio = EPEncodeParams.Build(Size.Empty, MediaType.Audio, MobilePlatformID.Unknown);
			Assert.Equal("MP3 ", MediaUtils.StringFromFourCC(audio.AudioEncoder));
			Assert.Equal("mp3", audio.FormatExt);
			// Audio params carry no video encoder, shown as 0.
			Assert.Equal(0u, audio.VideoEncoder);
			Assert.Equal("JPG", EPEncodeParams.Build(Size.Empty, MediaType.Image, MobilePlatformID.Unknown).FormatExt);
			// Others gets no container FourCC at all.
			Assert.Equal(0u, EPEncodeParams.Build(Size.Empty, MediaType.Others, MobilePlatformID.Unknown).FileFourCC);
		}

		[Fact]
		public void EncodeParamsRoundTripThroughXml()
		{
			EPEncodeParams source = EPEncodeParams.Build(new Size(640, 480), MediaType.Video, MobilePlatformID.Unknown);
			source.MaxDuration = TimeSpan.FromSeconds(90);
			XmlElement node = new XmlDocument().CreateElement("EncodeParams");
			source.SaveToXml(node);
			// The video encoder is saved as the text H264, not as the AVC file FourCC.
			Assert.Equal("H264", node.GetAttribute("VideoEncoder"));
			EPEncodeParams copy = EPEncodeParams.FromXml(node);
			Assert.Equal(source.VideoEncoder, copy.VideoEncoder);
			Assert.Equal(source.AudioEncoder, copy.AudioEncoder);
			Assert.Equal(source.VideoBitrate, copy.VideoBitrate);
			Assert.Equal(source.MaxDuration, copy.MaxDuration);
			Assert.Equal(source.FrameRate, copy.FrameRate);

			// Clone gives an independent copy, so changing its width leaves the source at 640.
			EPEncodeParams clone = (EPEncodeParams)source.Clone();
			clone.VideoWidth = 1;
			Assert.Equal(640, source.VideoWidth);

			node.RemoveAttribute("SampleRate");
			// SampleRate is required when loading, so FromXml throws without it.
			Assert.ThrowsAny<Exception>(() => EPEncodeParams.FromXml(node));
		}

		[Fact]
		public void ConvertSettingsCopyAndRoundTrip()
		{
			EPEncodeParams ep = EPEncodeParams.Build(new Size(640, 480), MediaType.Video, MobilePlatformID.Unknown);
			ep.MaxDuration = TimeSpan.FromSeconds(90);
			ConvertSettings settings = new ConvertSettings(ep) { OutputLocation = "out", FadeInLength = 1.5 };
			// ClipLength comes from MaxDuration in seconds, here 90.
			Assert.Equal(90, settings.ClipLength);

			ConvertSettings copy = new ConvertSettings(settings);
			// The copy constructor clones the encode params instead of sharing them.
			Assert.NotSame(settings.EncodeParams, copy.EncodeParams);
			Assert.Equal(1.5, copy.FadeInLength);

			XmlElement node = new XmlDocument().CreateElement("Settings");
			settings.SaveToXml(node);
			settings.SaveToXml(node);
			// Saving twice into the same node replaces the earlier child instead of adding a
			// second one.
			Assert.Equal(1, node.ChildNodes.Count);
			ConvertSettings loaded = new ConvertSettings(node);
			Assert.Equal("out", loaded.OutputLocation);
			Assert.Equal(90, loaded.ClipLength);
			Assert.Equal(ep.VideoBitrate, loaded.EncodeParams.VideoBitrate);
		}
	}
}
