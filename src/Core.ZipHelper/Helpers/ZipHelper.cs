/*
 * Packs a folder into a zip archive, or unpacks an archive into a folder, through static wrappers
 * over ZipFile.
 */
using System.IO.Compression;
namespace Core.ZipHelper.Helpers
{
    public class ZipHelper
    {
        public static void CreateZipFile(string sourceFolder, string zipPath)
        {
            // Throws if a file already exists at zipPath.
            ZipFile.CreateFromDirectory(sourceFolder, zipPath);
        }

        public static void ExtractZipFile(string zipPath, string folder)
        {
            // Existing files are not overwritten: an entry that clashes with one throws.
            ZipFile.ExtractToDirectory(zipPath, folder);
        }
    }
}
