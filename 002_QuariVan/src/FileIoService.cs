/*
 * Implements IFileIoService over the local file system and zip archives. Plain files and zip
 * entries are both described by dictionaries with the same five keys: FullPath, Name, Length,
 * CreationTime and Extension. Values are strings, and times are in UTC as year-month-day
 * hours:minutes:seconds. Each zip method opens and disposes its own archive, so no archive stays
 * open between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace QuariVan
{
    public class FileIoService: IFileIoService
    {
        public bool Exists(string path)
        {
            return File.Exists(path);
        }

        public byte[] ReadAllBytes(string path)
        {
            return File.ReadAllBytes(path);
        }

        public char DS
        {
            get
            {
                return Path.DirectorySeparatorChar;
            }
        }

        public Dictionary<string, string> FileInfo(string path)
        {
            Dictionary<string, string> info = new Dictionary<string, string>();
            FileInfo fi = new FileInfo(path);

            info.Add("FullPath", Path.GetFullPath(path));
            info.Add("Name", fi.Name);
            info.Add("Length", fi.Length.ToString());
            info.Add("CreationTime", fi.CreationTimeUtc.ToString("yyyy-MM-dd HH:mm:ss"));
            info.Add("Extension", fi.Extension);
            return info;
        }

        public string GetCurrentDirectory()
        {
            // Returns the application's base folder, which is not necessarily the process working
            // directory.
            return AppContext.BaseDirectory;
        }

        public void Delete(string filePath)
        {
            File.Delete(filePath);
        }

        public string Combine(string path1, string path2)
        {
            return Path.Combine(path1, path2);
        }

        /// <summary>
        /// An entry is found by its full name in the archive, else by its file name in any folder.
        /// </summary>
        private static ZipArchiveEntry findZipEntry(ZipArchive archive, string entryName)
        {
            // If several entries in different folders share the file name, the first in archive
            // order is returned.
            return archive.GetEntry(entryName) ?? archive.Entries.FirstOrDefault(e => e.Name == entryName);
        }

        public bool ZipEntryExists(string zipPath, string entryName)
        {
            // A missing archive gives false instead of an exception, but a file that is not a
            // valid zip still throws from OpenRead.
            if (!File.Exists(zipPath))
            {
                return false;
            }
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                return findZipEntry(archive, entryName) != null;
            }
        }

        public byte[] ReadZipEntry(string zipPath, string entryName)
        {
            // Nothing is checked here. A missing archive throws from OpenRead, and a missing entry
            // makes Open run on null, so ZipEntryExists is the check to call first.
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            using (Stream stream = findZipEntry(archive, entryName).Open())
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The keys of FileInfo; the entry's last write time stands for its creation time.
        /// </summary>
        public Dictionary<string, string> ZipEntryInfo(string zipPath, string entryName)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                ZipArchiveEntry entry = findZipEntry(archive, entryName);
                Dictionary<string, string> info = new Dictionary<string, string>();
                // Joins the archive's absolute path and the entry's path inside it with the
                // platform separator, e.g. /data/fw.zip/bin/t.fw. The result does not name a real
                // file on disk.
                info.Add("FullPath", Path.GetFullPath(zipPath) + DS + entry.FullName);
                info.Add("Name", entry.Name);
                info.Add("Length", entry.Length.ToString());
                info.Add("CreationTime", entry.LastWriteTime.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss"));
                info.Add("Extension", Path.GetExtension(entry.Name));
                return info;
            }
        }
    }
}
