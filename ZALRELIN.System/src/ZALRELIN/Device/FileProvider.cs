using System.IO;

namespace ZALRELIN.Device
{
	/// <summary>
	/// A file on disk; each OpenRead opens a new shared-read stream.
	/// </summary>
	public class FileProvider : IFileProvider, IFileInfo, IFileSystemInfoDeletion
	{
		private readonly FileInfo file;

		public FileProvider(string path)
		{
			this.file = new FileInfo(path);
		}

		public string Name
		{
			get { return file.Name; }
		}

		public string FullName
		{
			get { return file.FullName; }
		}

		public long Length
		{
			get
			{
				file.Refresh();
				return file.Length;
			}
		}

		public string GetFileName()
		{
			return file.Name;
		}

		public Stream OpenRead(FileOptions options)
		{
			return new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, options);
		}

		public void Delete()
		{
			file.Delete();
		}
	}

	/// <summary>
	/// A file on disk to write; Create makes its folder when missing and truncates the file.
	/// </summary>
	public class FileConsumer : IFileConsumer
	{
		private readonly string path;

		public FileConsumer(string path)
		{
			this.path = path;
		}

		public string GetFileName()
		{
			return path;
		}

		public Stream Create()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
			return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
		}
	}

	/// <summary>
	/// Content held in a seekable stream. When the provider does not own the stream, a reader
	/// gets its own copy of the bytes from the current position, so closing it leaves the stream
	/// open and where it was.
	/// </summary>
	public class StreamProvider : IFileProvider
	{
		private readonly Stream stream;
		private readonly string name;
		private readonly bool ownsStream;

		public StreamProvider(Stream stream, string name, bool ownsStream)
		{
			this.stream = stream;
			this.name = name;
			this.ownsStream = ownsStream;
		}

		public string Name
		{
			get { return name; }
		}

		public long Length
		{
			get { return stream.Length; }
		}

		public string GetFileName()
		{
			return name;
		}

		public Stream OpenRead(FileOptions options)
		{
			if (ownsStream)
				return stream;
			long position = stream.Position;
			MemoryStream copy = new MemoryStream();
			stream.CopyTo(copy);
			stream.Position = position;
			copy.Position = 0;
			return copy;
		}
	}
}
