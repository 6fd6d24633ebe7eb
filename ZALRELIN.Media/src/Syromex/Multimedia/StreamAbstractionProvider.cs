/*
 * Wraps an already open stream and a caller-supplied name as a read-only file abstraction. Every
 * read returns the same stream instance and CloseStream does nothing, so the stream stays owned by
 * whoever created it.
 */
using System;
using System.IO;
using Syromex.Multimedia.MetaTags;

namespace Syromex.Multimedia
{
	/// <summary>
	/// 用于StreamMetaFile读取MetaData.
	/// </summary>
	public class StreamAbstractionProvider: AbstractMetaFile.IFileAbstraction
	{
		private string fileName;
		private Stream stream;

		public StreamAbstractionProvider(string fileName, Stream stream)
		{
			this.fileName = fileName;
			this.stream = stream;
		}

		#region IFileAbstraction 成员

		public string Name
		{
			get
			{
				return fileName;
			}
		}

		public Stream ReadStream
		{
			get
			{
                return this.stream;
			}
		}

		public Stream WriteStream
		{
			get {
				throw new NotSupportedException();
			}
		}

		public void CloseStream(Stream stream)
		{

		}

		#endregion
	}
}
