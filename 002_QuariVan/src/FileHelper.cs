/*
 * Finds the first file that matches a folder and search pattern, or the file a path names. It
 * returns null when the folder is missing or nothing matches.
 */
using System.IO;

namespace QuariVan
{
    public class FileHelper
    {
        public static bool IsDirectory(string path)
        {
            return File.GetAttributes(path).HasFlag(FileAttributes.Directory);
        }

        public static FileInfo[] GetFileInfo(string directory, string search)
        {
            if (!Directory.Exists(directory)) return null;

            DirectoryInfo d = new DirectoryInfo(directory);
            return d.GetFiles(search);
        }

        public static FileInfo GetFirstFileInfo(string path)
        {
            return GetFirstFileInfo(path, "*");
        }

        /// <summary>
        /// A folder path is searched with the pattern. Any other path is split, and its file name
        /// part becomes the pattern in its parent folder, e.g. C:\fw\a.bin searches C:\fw for
        /// a.bin. IsDirectory throws when the path does not exist. "First" means first in the order
        /// GetFiles returns.
        /// </summary>
        public static FileInfo GetFirstFileInfo(string path, string search)
        {
            FileInfo[] fileInfos = null;

            if (IsDirectory(path))
            {
                fileInfos = GetFileInfo(path, search);
            }
            else
            {
                string directory = Path.GetDirectoryName(path);
                string fileName = Path.GetFileName(path);

                fileInfos = GetFileInfo(directory, fileName);
            }

            if (fileInfos == null || fileInfos.Length == 0) return null;

            return fileInfos[0];
        }
    }
}
