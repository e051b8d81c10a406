using System.IO;
using System.IO.Compression;

namespace BravoLin.Models.WebsocketChatSession
{
	public static class ZipFileHelper
	{
		/// <summary>Extracts every entry of the zip into folder, replacing files already there.</summary>
		public static void ExtractOverwrite(string zipPath, string folder)
		{
			using (ZipArchive archive = ZipFile.OpenRead(zipPath))
			{
				foreach (ZipArchiveEntry entry in archive.Entries)
				{
					string target = Path.GetFullPath(Path.Combine(folder, entry.FullName));
					Directory.CreateDirectory(Path.GetDirectoryName(target));
					if (entry.Name.Length > 0)
						entry.ExtractToFile(target, true);
				}
			}
		}
	}
}
