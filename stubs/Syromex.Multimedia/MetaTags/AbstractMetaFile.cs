// Stand-in for the maker's metadata library, which can't be had: it hands the reading to
// TagLibSharp, whose file, tag and picture model it mirrors.
using System;
using System.Globalization;
using System.IO;
using TagLib;

namespace Syromex.Multimedia.MetaTags
{
	public interface IPicture
	{
		ByteVector Data { get; }
	}

	/// <summary>
	/// A tag's pictures, and the store purchase date where the format has one (MP4's "purd").
	/// </summary>
	public class MetaTag
	{
		internal MetaTag(Tag tag, Tag appleTag)
		{
			Pictures = Array.ConvertAll(tag.Pictures, p => (IPicture)new Picture(p));
			TagLib.Mpeg4.AppleTag apple = appleTag as TagLib.Mpeg4.AppleTag;
			DateTime date;
			string[] purchased = apple != null ? apple.GetText("purd") : new string[0];
			if (purchased.Length > 0 && DateTime.TryParse(purchased[0], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out date))
				PurchaseDate = date;
		}

		public IPicture[] Pictures { get; private set; }

		/// <summary>
		/// The default DateTime when the tag has none.
		/// </summary>
		public DateTime PurchaseDate { get; private set; }

		private class Picture : IPicture
		{
			private readonly TagLib.IPicture picture;

			public Picture(TagLib.IPicture picture)
			{
				this.picture = picture;
			}

			public ByteVector Data
			{
				get { return picture.Data; }
			}
		}
	}

	public class AbstractMetaFile : IDisposable
	{
		/// <summary>
		/// Where the content is read from; CloseStream is given every stream ReadStream gave.
		/// </summary>
		public interface IFileAbstraction
		{
			string Name { get; }
			Stream ReadStream { get; }
			Stream WriteStream { get; }
			void CloseStream(Stream stream);
		}

		private readonly TagLib.File file;

		protected AbstractMetaFile(TagLib.File file)
		{
			this.file = file;
		}

		/// <summary>
		/// Throws when the content is not in a format TagLibSharp reads.
		/// </summary>
		public static AbstractMetaFile Create(IFileAbstraction abstraction)
		{
			return new AbstractMetaFile(TagLib.File.Create(new Abstraction(abstraction)));
		}

		public TagTypes TagTypes
		{
			get { return file.TagTypes; }
		}

		public MetaTag Tag
		{
			get { return GetTag(file.TagTypes); }
		}

		public Properties Properties
		{
			get { return file.Properties; }
		}

		/// <summary>
		/// The tags of the given types as one.
		/// </summary>
		public MetaTag GetTag(TagTypes types)
		{
			return new MetaTag(file.Tag, (types & TagTypes.Apple) != 0 ? file.GetTag(TagTypes.Apple) : null);
		}

		public void Dispose()
		{
			file.Dispose();
		}

		private class Abstraction : TagLib.File.IFileAbstraction
		{
			private readonly IFileAbstraction inner;

			public Abstraction(IFileAbstraction inner)
			{
				this.inner = inner;
			}

			public string Name
			{
				get { return inner.Name; }
			}

			public Stream ReadStream
			{
				get { return inner.ReadStream; }
			}

			public Stream WriteStream
			{
				get { return inner.WriteStream; }
			}

			public void CloseStream(Stream stream)
			{
				inner.CloseStream(stream);
			}
		}
	}

	public static class StreamMetaFile
	{
		/// <summary>
		/// Reads the metadata of content in a stream, which stays open.
		/// </summary>
		public static AbstractMetaFile Create(string name, Stream stream)
		{
			return AbstractMetaFile.Create(new OpenStream(name, stream));
		}

		private class OpenStream : AbstractMetaFile.IFileAbstraction
		{
			private readonly Stream stream;

			public OpenStream(string name, Stream stream)
			{
				Name = name;
				this.stream = stream;
			}

			public string Name { get; private set; }

			public Stream ReadStream
			{
				get { return stream; }
			}

			public Stream WriteStream
			{
				get { throw new NotSupportedException(); }
			}

			public void CloseStream(Stream stream)
			{
			}
		}
	}
}
