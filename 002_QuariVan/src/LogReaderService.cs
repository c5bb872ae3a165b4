/*
 * Finds a device's or a date's log as either a plain file or an entry inside a zip archive, then
 * reads its bytes or its info through IFileIoService. The public methods go through findLog, which
 * builds the file name and asks findInSource about each configured source. The resulting (path,
 * entry) pair then drives readLog or readLogInfo. A pair with no path makes both readers return
 * null. The source list is read from configuration on every call.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;

namespace QuariVan
{
    /// <summary>
    /// Reads a device's daily log (<c>device_{id}_{yyyy-MM-dd}.log</c>) from a set of
    /// configured log sources.
    ///
    /// <para>Each source is either a <b>directory</b> or a <b>.zip archive</b>. Sources are
    /// searched in order and the first one that contains the log wins.</para>
    /// </summary>
    public class LogReaderService : ILogReaderService
    {
        private const string ZIP_EXTENSION = ".zip";

        private IConfiguration _config;
        private IFileIoService _fileIoService;

        public LogReaderService(IConfiguration config, IFileIoService fileIoService)
        {
            _config = config;
            _fileIoService = fileIoService;
        }

        public string[] LogSources()
        {
            return _config.GetSection("LogSources").Get<string[]>();
        }

        /// <summary>
        /// The extension test ignores case, so a source ending in .ZIP is also opened as an
        /// archive.
        /// </summary>
        private bool isZipSource(string logSource)
        {
            return logSource.EndsWith(ZIP_EXTENSION, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks for <paramref name="fileName"/> inside one source. Returns
        /// (logPath, zipEntry); logPath is the archive path or the file path, and zipEntry
        /// is non-null only when the log lives inside a .zip archive.
        /// </summary>
        private (string?, string?) findInSource(string logSource, string fileName)
        {
            string targetFile = fileName + ".log";

            if (isZipSource(logSource))
            {
                if (_fileIoService.ZipEntryExists(logSource, targetFile))
                {
                    return (logSource, targetFile);
                }
                return (null, null);
            }

            // The file path is the source, then _fileIoService.DS, then the file name, joined as
            // they are with nothing trimmed from the source.
            var path = string.Format("{0}{1}{2}", logSource, _fileIoService.DS, targetFile);
            if (_fileIoService.Exists(path))
            {
                return (path, null);
            }
            return (null, null);
        }

        private byte[]? readLog(string? logPath, string? zipEntry)
        {
            if (string.IsNullOrEmpty(logPath))
            {
                return null;
            }
            // A non-empty entry name means the path is an archive and the log is read from inside
            // it; otherwise the path is the file itself.
            if (!string.IsNullOrEmpty(zipEntry))
            {
                return _fileIoService.ReadZipEntry(logPath, zipEntry);
            }
            return _fileIoService.ReadAllBytes(logPath);
        }

        private Dictionary<string, string>? readLogInfo(string? logPath, string? zipEntry)
        {
            if (string.IsNullOrEmpty(logPath))
            {
                return null;
            }
            if (!string.IsNullOrEmpty(zipEntry))
            {
                return _fileIoService.ZipEntryInfo(logPath, zipEntry);
            }
            return _fileIoService.FileInfo(logPath);
        }

        private (string?, string?) findLog(int deviceId, DateTime date)
        {
            string[] logSources = LogSources();
            // For device 7 this gives "device_7_" followed by the yyyy-MM-dd date, and
            // findInSource then appends ".log".
            string targetFile = string.Format(LogHelper.DEVICE_LOG_FILENAME_PATTERN, deviceId, date.ToString("yyyy-MM-dd"));

            foreach (string logSource in logSources)
            {
                var (logPath, zipEntry) = findInSource(logSource, targetFile);
                // Sources are tried in configured order and the first hit is returned, so a log
                // present in several sources is read from the earliest one.
                if (!string.IsNullOrEmpty(logPath))
                {
                    return (logPath, zipEntry);
                }
            }

            return (null, null);
        }

        public byte[]? GetLog(int deviceId, DateTime date)
        {
            var (logPath, zipEntry) = findLog(deviceId, date);
            return readLog(logPath, zipEntry);
        }

        public Dictionary<string, string>? GetLogInfo(int deviceId, DateTime date)
        {
            var (logPath, zipEntry) = findLog(deviceId, date);
            return readLogInfo(logPath, zipEntry);
        }

        private (string?, string?) findLog(DateTime date, int index)
        {
            string[] logSources = LogSources();
            // This lookup uses the bare yyyy-MM-dd date as the file name with no device prefix,
            // and checks only the source at index, which must lie within the configured list.
            string targetFile = date.ToString("yyyy-MM-dd");

            return findInSource(logSources[index], targetFile);
        }

        public byte[]? GetLog(DateTime date, int index)
        {
            var (logPath, zipEntry) = findLog(date, index);
            return readLog(logPath, zipEntry);
        }

        public Dictionary<string, string>? GetLogInfo(DateTime date, int index)
        {
            var (logPath, zipEntry) = findLog(date, index);
            return readLogInfo(logPath, zipEntry);
        }
    }
}
