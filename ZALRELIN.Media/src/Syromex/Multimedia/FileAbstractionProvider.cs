/*
 * Adapts a device file provider to the metadata reader's file abstraction for read-only access.
 * Reads open the provider for random access, writes throw NotSupportedException, and closing just
 * closes the stream that is handed back.
 */
using System;
using ZALRELIN.Device;
using System.IO;
using Syromex.Multimedia.MetaTags;

namespace Syromex.Multimedia
{
	/// <summary>
	/// 用于MetaTags读取MetaData.
	/// </summary>
	public class FileAbstractionProvider : AbstractMetaFile.IFileAbstraction
	{
		private IFileProvider fileSource;
		public FileAbstractionProvider(IFileProvider fileSource)
		{
			this.fileSource = fileSource;
		}

		#region IFileAbstraction 成员

		public string Name
		{
			get
			{
				return fileSource.Name;
			}
		}

		public Stream ReadStream
		{
			get
			{
				// Each get opens a new stream, so every read must be paired with a CloseStream
				// call.
				return fileSource.OpenRead(FileOptions.RandomAccess);
			}
		}

		public Stream WriteStream
		{
			get
			{
				throw new NotSupportedException();
			}
		}

		public void CloseStream(Stream stream)
		{
			if (stream != null)
			{
				stream.Close();
			}
		}

		#endregion

	}
}
