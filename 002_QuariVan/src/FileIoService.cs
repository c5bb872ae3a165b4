using System;
using System.Collections.Generic;
using System.IO;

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
    }
}
