using System.IO.Compression;

namespace PalManager;

/// <summary>
/// The overwrite overload of ZipFile.ExtractToDirectory that .NET Framework lacks, so the
/// SteamCMD download extracts over an earlier one as written.
/// </summary>
internal static class ZipFileCompat
{
    extension(ZipFile)
    {
        public static void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName, bool overwriteFiles)
        {
            using var archive = ZipFile.OpenRead(sourceArchiveFileName);
            foreach (var entry in archive.Entries)
            {
                var path = Path.Combine(destinationDirectoryName, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Entries that name a folder (ending in '/') only create it.
                if (entry.Name.Length > 0) entry.ExtractToFile(path, overwriteFiles);
            }
        }
    }
}
