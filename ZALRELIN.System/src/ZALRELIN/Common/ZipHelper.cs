using System.IO;
using System.IO.Compression;

namespace ZALRELIN.Common
{
	public static class ZipHelper
	{
		/// <summary>
		/// Writes the files into a new zip at zipPath, each under its file name.
		/// </summary>
		public static void ZipFileList(string[] files, string zipPath)
		{
			using (FileStream output = new FileStream(zipPath, FileMode.Create))
			using (ZipArchive zip = new ZipArchive(output, ZipArchiveMode.Create))
			{
				foreach (string file in files)
				{
					using (Stream entry = zip.CreateEntry(Path.GetFileName(file)).Open())
					using (FileStream input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						input.CopyTo(entry);
					}
				}
			}
		}
	}
}
