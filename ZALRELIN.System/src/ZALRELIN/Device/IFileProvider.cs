using System.IO;

namespace ZALRELIN.Device
{
	/// <summary>
	/// A source of file content: a file on disk, a stream, or a file on a device.
	/// </summary>
	public interface IFileProvider
	{
		string Name { get; }

		long Length { get; }

		string GetFileName();

		Stream OpenRead(FileOptions options);
	}

	public interface IFileInfo
	{
		string FullName { get; }

		string Name { get; }
	}

	public interface IFileSystemInfoDeletion
	{
		void Delete();
	}

	/// <summary>
	/// A target for file content; Create gives the stream to write it to.
	/// </summary>
	public interface IFileConsumer
	{
		string GetFileName();

		Stream Create();
	}

	public enum MobilePlatformID
	{
		Unknown
	}
}
