/*
 * Gathers media information, a media-type classification and an optional thumbnail for one file
 * provider, all over a single buffered stream. Tag metadata is parsed first for embedded artwork
 * and type flags. A remote media-info service then analyses the same stream and sets the type to
 * Video when it finds a default video stream. When a thumbnail size is given, it also renders a
 * JPEG frame that replaces the artwork. The stream position is restored before each reader, and
 * the parent task's cancellation is checked between the two stages.
 */
using System;
using System.IO;
using ZALRELIN.Device;
using ZALRELIN.Common;
using System.Drawing;
using Syromex.Multimedia;
using Syromex.Multimedia.MetaTags;
using Syromex.Multimedia.MediaInfo;
using Syromex.COM;
using Syromex.Remoting;

namespace ZALRELIN.Multimedia
{
	/// <summary>
	/// 多媒体信息辅助。目前只是基于WMM.Device.IFileProvider拿封面数据的。
	/// </summary>
	public static class MediaInfoHelper
	{
		/// <summary>
		/// 从指定文件提供程序获取封面数据。
		/// </summary>
		/// <param name="parentTask">父任务，如果不为空，则转换信息编制过程会定期分别取消状态</param>
		/// <param name="fileProvider"></param>
		/// <param name="thumbnail">输出的缩略图（Jpeg格式）</param>
		/// <returns></returns>
		public static bool GetThumbnail(IAsyncTaskExecution parentTask, IFileProvider fileProvider, Size thumbnailResolution,
			out byte[] thumbnail)
		{
			IMediaFileInfo mediaFileInfo;
			MediaType mediaFileType;
			GetMediaInfo(parentTask, fileProvider, thumbnailResolution, out mediaFileInfo,
				out thumbnail, out mediaFileType);
			// True for either source, tag artwork or a rendered video frame; the media info and
			// type are discarded.
			return thumbnail != null;
		}

		/// <summary>
		/// 计算多媒体文件信息
		/// </summary>
		/// <param name="parentTask"></param>
		/// <param name="fileProvider"></param>
		/// <param name="mediaFileInfo"></param>
		/// <param name="mediaType">输出的文件类型</param>
		/// <returns></returns>
		public static bool GetMediaInfo(IAsyncTaskExecution parentTask, IFileProvider fileProvider,
			out IMediaFileInfo mediaFileInfo, out MediaType mediaType)
		{
			byte[] thumbnail;
			// Size.Empty skips the remote frame grab; tag artwork is still read but then
			// discarded.
			GetMediaInfo(parentTask, fileProvider, Size.Empty, out mediaFileInfo, out thumbnail, out mediaType);

			return mediaFileInfo != null;
		}

		/// <summary>
		/// 获取媒体信息
		/// </summary>
		/// <param name="parentTask"></param>
		/// <param name="fileProvider"></param>
		/// <param name="thumbnailResolution"></param>
		/// <param name="mediaFileInfo"></param>
		/// <param name="thumbnail"></param>
		/// <param name="mediaType"></param>
		/// <returns></returns>
		public static bool GetMediaInfo(IAsyncTaskExecution parentTask, IFileProvider fileProvider,
			Size thumbnailResolution, out IMediaFileInfo mediaFileInfo, out byte[] thumbnail, out MediaType mediaType)
		{
			// Outputs start empty so every early return leaves defined values.
			mediaType = MediaType.Unknown;
			mediaFileInfo = null;
			thumbnail = null;

			using (Stream fileStream = FullBufferedStream.Buffered(
				fileProvider.OpenRead(FileOptions.RandomAccess)))
			{
				string fileName = fileProvider.GetFileName();
				// Saved so each reader of the shared stream starts from the same point, since the
				// tag parser and the remote calls both move it.
				long position = fileStream.Position;

				AbstractMetaFile tagFile = null;

				try
				{
					//从MetaTag里面获得封面信息比较多，而ImageTrans从视频里面获得封面，耗时比较多
					tagFile = StreamMetaFile.Create(fileName, fileStream);
					// A tag parse failure is only logged; analysis continues with tagFile null and
					// no artwork.
					thumbnail = GetArtwork(tagFile, fileName);
				}
				catch (Exception e)
				{
					Loger.Write(e);
				}

				// Cancellation is checked between the expensive steps; an early return disposes
				// tagFile here and the stream through using.
				if (parentTask != null && parentTask.IsCancelled)
				{
					if (tagFile != null)
					{
						tagFile.Dispose();
					}
					return false;
				}

				if (tagFile != null)
				{
					// Flags accumulate; for example, a file whose tags report video and audio
					// gives Video | Audio.
					if (tagFile.Properties.MediaTypes.HasFlag(TagLib.MediaTypes.Video))
					{
						mediaType |= MediaType.Video;
					}

					if (tagFile.Properties.MediaTypes.HasFlag(TagLib.MediaTypes.Audio))
					{
						mediaType |= MediaType.Audio;
					}

					if (tagFile.Properties.MediaTypes.HasFlag(TagLib.MediaTypes.Photo))
					{
						mediaType |= MediaType.Image;
					}

					if (tagFile.Properties.MediaTypes.HasFlag(TagLib.MediaTypes.Text))
					{
						mediaType |= MediaType.Others;
					}
				}

				fileStream.Position = position;

				// 必须通过ExE封装的客户端获取视频信息，否则会上泄漏导致无法释放，进而带来更多的异常。
				ComRegistrationConnectionType infoAnalyserConnectionType = 0; // 记录当前的连接模式，如果是TCP/Local的话，就由本方法负责释放。
				IRemoteMediaInfo remoteMediaInfo = null;
				try
				{
					// 获取信息
					remoteMediaInfo = RemoteMediaInfoHelper.CreateInstance();
					IComObjectRegistration comObjectRegistration = remoteMediaInfo as IComObjectRegistration;
					if (comObjectRegistration != null)
					{
						// Stays 0 when the instance does not implement IComObjectRegistration, so
						// the finally block does not release it.
						infoAnalyserConnectionType = comObjectRegistration.ConnectionType;
					}

					// The parameter is reused to give the remote service a provider over the
					// already buffered stream instead of reopening the file.
					fileProvider = new StreamProvider(fileStream, fileName, false);
					((IComObjectAlive)remoteMediaInfo).IsAlive();
					IMediaFileInfo aMediaFileInfo = remoteMediaInfo.GetMediaInfo(fileName, fileProvider, FILE_TYPE.ENCAPSULATION_DEFAULT,
						DEC_MODEL.DEC_DEFAULT);
					if (aMediaFileInfo != null)
					{
						// A result living in a COM or remoting object is copied into a local
						// MediaFileInfo and the remote object is released at once; a plain local
						// object is kept as is.
						if (System.Runtime.InteropServices.Marshal.IsComObject(aMediaFileInfo) || RemotingHelper.IsRemotingObject(aMediaFileInfo))
						{
							mediaFileInfo = new MediaFileInfo(aMediaFileInfo);
							aMediaFileInfo.DisposeComObject();
						}
						else
						{
							mediaFileInfo = aMediaFileInfo;
						}

						if (mediaFileInfo.DefaultVideoStream != null)
						{
							// This is an assignment, not an OR, so any tag flags are replaced: a
							// video file that also has audio ends as Video alone.
							mediaType = MediaType.Video;
						}
					}

					if (parentTask != null && parentTask.IsCancelled)
					{
						// Returns false even if mediaFileInfo is already set; the finally block
						// still runs and releases resources.
						return false;
					}

					if (mediaFileInfo != null)
					{
						// 如果获取信息失败则不取封面
						if (mediaType == MediaType.Video || mediaType == (MediaType.Video | MediaType.Audio)) // 获取封面
						{
							if (!thumbnailResolution.IsEmpty)
							{
								fileStream.Position = position;
								fileProvider = new StreamProvider(fileStream, fileName, false);
								// Passed by ref starting at 0; the value it holds afterwards is
								// not read.
								double videoPosition = 0d;
								IMarshalBitmapData marshalBitmapData = remoteMediaInfo.GetThumbnail(
									fileName, fileProvider, thumbnailResolution.Width, thumbnailResolution.Height,
									DEC_MODEL.DEC_DEFAULT, ref videoPosition);

								if (marshalBitmapData != null)
								{
									using (Image image = marshalBitmapData.ToBitmap())
									{
										// The rendered frame is re-encoded as JPEG and overwrites
										// any tag artwork.
										thumbnail = ImageUtils.GetImageData(image, System.Drawing.Imaging.ImageFormat.Jpeg);
									}
									marshalBitmapData.DisposeRemotingObject();
								}
							}
						}
					}
				}
				catch (Exception e)
				{
					Loger.Write("Get MediaInfo Error", e);
				}
				finally
				{
					fileStream.Position = position;

					// Only TCP and Local connections are released here; other connection types are
					// left to their own owner.
					if (remoteMediaInfo != null && (infoAnalyserConnectionType == ComRegistrationConnectionType.Local ||
						infoAnalyserConnectionType == ComRegistrationConnectionType.Tcp))
					{
						// TCP/本地连接，由本方法负责释放。
						remoteMediaInfo.DisposeRemotingObject();
					}

					if (tagFile != null)
					{
						tagFile.Dispose();
					}
				}
			}

			return mediaFileInfo != null;
		}

		private static byte[] GetArtwork(AbstractMetaFile tagFile, string name)
		{
			byte[] artwork = null;
			// Takes only the first embedded picture; no pictures or an empty data array yields
			// null, and otherwise the tag's own array is returned.
			if (tagFile != null && tagFile.Tag.Pictures.Length > 0)
			{
				byte[] data = tagFile.Tag.Pictures[0].Data.Data;
				if (data != null && data.Length > 0)
				{
					artwork = data;
				}
			}

			return artwork;
		}
	}
}
