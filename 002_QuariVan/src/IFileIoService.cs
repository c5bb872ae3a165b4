/*
 * Wraps file and zip operations behind an interface, so SpecialServerDataCommands can be given any
 * implementation instead of FileIoService.
 */
using System.Collections.Generic;

namespace QuariVan
{
    public interface IFileIoService
    {
        bool Exists(string path);

        byte[] ReadAllBytes(string path);

        /// <summary>
        /// The platform's directory separator, used when joining paths.
        /// </summary>
        char DS { get; }

        Dictionary<string, string> FileInfo(string path);

        string GetCurrentDirectory();

        void Delete(string filePath);

        string Combine(string path1, string path2);

        bool ZipEntryExists(string zipPath, string entryName);

        byte[] ReadZipEntry(string zipPath, string entryName);

        Dictionary<string, string> ZipEntryInfo(string zipPath, string entryName);
    }
}
