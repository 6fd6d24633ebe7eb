using System.IO;

namespace ZALRELIN.Common
{
	/// <summary>
	/// A seekable in-memory copy of a stream.
	/// </summary>
	public class FullBufferedStream : MemoryStream
	{
		/// <summary>
		/// Copies the source from its position to the end, closes it and gives the copy at
		/// position 0.
		/// </summary>
		public static Stream Buffered(Stream source)
		{
			FullBufferedStream buffer = new FullBufferedStream();
			using (source)
			{
				source.CopyTo(buffer);
			}
			buffer.Position = 0;
			return buffer;
		}
	}
}
