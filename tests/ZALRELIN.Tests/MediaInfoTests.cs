/*
 * Checks how MediaInfoHelper and ConversionTaskItem read real files that ffmpeg builds in a fresh
 * temp folder for each test. For a video it checks stream size, frame rate, duration, media type
 * and thumbnail; for an MP3 it checks the embedded cover; for an M4A it checks the protected flag.
 * Every test needs ffmpeg on the path, because the Media helpers start it as a process. A null
 * task means no cancellation, and CancelledTask is passed where the call is expected to give up.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Syromex.Multimedia;
using Syromex.Multimedia.MediaInfo;
using Syromex.Multimedia.MetaTags;
using Xunit;
using ZALRELIN.Common;
using ZALRELIN.Conversion;
using ZALRELIN.Device;
using ZALRELIN.Multimedia;

namespace ZALRELIN.Tests
{
	public class MediaInfoTests
	{
		/// <summary>
		/// Reports cancellation on every read, so a helper that checks it before working should
		/// return false.
		/// </summary>
		private class CancelledTask : IAsyncTaskExecution
		{
			public bool IsCancelled
			{
				get { return true; }
			}
		}

		/// <summary>
		/// A one second MP3 whose ID3 tag holds the PNG cover.
		/// </summary>
		private static string AudioWithCover(string dir, out byte[] cover)
		{
			string png = Path.Combine(dir, "cover.png");
			// A blank 8x8 bitmap is enough, and its exact PNG bytes are kept in cover so the
			// thumbnail can be compared with it byte for byte.
			using (Bitmap bitmap = new Bitmap(8, 8))
				bitmap.Save(png, ImageFormat.Png);
			cover = File.ReadAllBytes(png);
			string path = Path.Combine(dir, "song.mp3");
			// With -c:v copy and -disposition:v attached_pic, the PNG is stored unchanged as the
			// ID3v2.3 picture instead of as a playable video stream.
			Media.Run("ffmpeg", string.Format("-v error -y -f lavfi -i sine=duration=1 -i \"{0}\" -map 0 -map 1 -c:a libmp3lame -c:v copy -id3v2_version 3 -disposition:v attached_pic \"{1}\"", png, path));
			return path;
		}

		[Fact]
		public void GetMediaInfoReadsVideoFacts()
		{
			string video = Media.Video(SystemTests.TempDir(), "v.mp4", 320, 240, 1);
			IMediaFileInfo info;
			byte[] thumbnail;
			MediaType type;
			Assert.True(MediaInfoHelper.GetMediaInfo(null, new FileProvider(video), new Size(64, 48), out info, out thumbnail, out type));
			Assert.Equal(MediaType.Video, type);
			Assert.Equal(320, info.DefaultVideoStream.Width);
			Assert.Equal(240, info.DefaultVideoStream.Height);
			Assert.Equal(24, info.DefaultVideoStream.FrameRate);
			// Checked against a range instead of 1.0, because the encoded length of a one second
			// clip can differ slightly from what was asked for.
			Assert.InRange(info.Duration, 0.9, 1.2);
			using (Image image = Image.FromStream(new MemoryStream(thumbnail)))
			{
				// The video thumbnail comes back as JPEG, scaled to exactly the requested 64x48.
				Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
				Assert.Equal(new Size(64, 48), image.Size);
			}
			Assert.True(MediaInfoHelper.GetThumbnail(null, new FileProvider(video), new Size(64, 48), out thumbnail));
			// The overload without a size also checks the task, so CancelledTask makes it fail.
			Assert.False(MediaInfoHelper.GetMediaInfo(new CancelledTask(), new FileProvider(video), out info, out type));
		}

		[Fact]
		public void GetMediaInfoGivesAudioArtworkAndRejectsOtherFiles()
		{
			string dir = SystemTests.TempDir();
			byte[] cover, thumbnail;
			string song = AudioWithCover(dir, out cover);
			IMediaFileInfo info;
			MediaType type;
			Assert.True(MediaInfoHelper.GetMediaInfo(null, new FileProvider(song), Size.Empty, out info, out thumbnail, out type));
			Assert.Equal(MediaType.Audio, type);
			Assert.Null(info.DefaultVideoStream);
			// With Size.Empty the cover comes back as the stored PNG bytes, not re-encoded, and
			// the attached picture is not counted as a video stream.
			Assert.Equal(cover, thumbnail);
			Assert.True(MediaInfoHelper.GetThumbnail(null, new FileProvider(song), new Size(64, 48), out thumbnail));

			string text = Path.Combine(dir, "notes.txt");
			File.WriteAllText(text, "not media");
			// A text file gives false and leaves the type Unknown instead of throwing.
			Assert.False(MediaInfoHelper.GetMediaInfo(null, new FileProvider(text), out info, out type));
			Assert.Equal(MediaType.Unknown, type);
		}

		[Fact]
		public void ProtectedMediaHasAPurchaseDate()
		{
			string dir = SystemTests.TempDir();
			string song = Path.Combine(dir, "song.m4a");
			Media.Run("ffmpeg", string.Format("-v error -y -f lavfi -i sine=duration=1 -c:a aac \"{0}\"", song));
			Assert.False(ConversionTaskItem.CheckIsProtectedMedia(new FileProvider(song)));

			using (TagLib.File file = TagLib.File.Create(song))
			{
				((TagLib.Mpeg4.AppleTag)file.GetTag(TagLib.TagTypes.Apple, true)).SetText("purd", "2020-01-02 03:04:05");
				file.Save();
			}
			// Adding only the Apple purd text item is enough to turn the same file into protected
			// media.
			Assert.True(ConversionTaskItem.CheckIsProtectedMedia(new FileProvider(song)));
			using (Stream stream = File.OpenRead(song))
			using (AbstractMetaFile meta = AbstractMetaFile.Create(new StreamAbstractionProvider("song.m4a", stream)))
			{
				Assert.Equal(2020, meta.GetTag(meta.TagTypes).PurchaseDate.Year);
				// Reading the tag does not close the stream the caller passed in.
				Assert.True(stream.CanRead);
			}

			string empty = Path.Combine(dir, "empty.m4a"), text = Path.Combine(dir, "text.m4a");
			File.WriteAllText(empty, "");
			File.WriteAllText(text, "not media");
			// Empty and non-media files with an .m4a name give false instead of an exception.
			Assert.False(ConversionTaskItem.CheckIsProtectedMedia(new FileProvider(empty)));
			Assert.False(ConversionTaskItem.CheckIsProtectedMedia(new FileProvider(text)));
		}
	}
}
