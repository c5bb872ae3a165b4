/*
 * Turns a firmware file's name into a dotted version string and compares a given version against
 * it with System.Version.
 */
using System;
using System.Linq;


using System.Text.RegularExpressions;


namespace QuariVan
{
    /// <summary>
    /// Extracts the firmware version from an TF_FIRMWARE file path
    /// Expected format: {NAME}_{BATCH}_{MAJOR}_{MINOR}_{BUILD}.fw
    /// </summary>
    public class TFFwFileVersionParser : ITFFwFileVersionParser
    {
        /// <summary>
        /// Unanchored and lazy, so it takes the first three underscore-separated digit runs that
        /// reach .fw; for TRACKER_B7_1_2_33.fw the try starting at 7 cannot reach .fw, and the
        /// match settles on 1, 2 and 33.
        /// </summary>
        const string PATTERN_FILENAME = @".*?(?<Major>\d+?)_(?<Minor>\d+?)_(?<Build>\d+?)\.fw";

        private IFileIoService _fileIoService;

        public TFFwFileVersionParser(IFileIoService fileIoService)
        {
            _fileIoService = fileIoService;
        }

        public string ParseVersion(string filePath)
        {
            string filename = _fileIoService.FileInfo(filePath)["Name"].ToString();

            Regex rgx = new Regex(PATTERN_FILENAME);

            Match m = rgx.Match(filename);
            if (!m.Success)
                return null;

            string major = m.Groups["Major"].Success ? m.Groups["Major"].ToString() : null;
            string minor = m.Groups["Minor"].ToString();
            string build = m.Groups["Build"].ToString();

            return (major != null) ? $"{major}.{minor}.{build}" : $"{minor}.{build}";
        }

        /// <summary>
        /// Compares numerically per component, so 1.2.9 is less than 1.2.33; when the file name
        /// gives no match, ParseVersion returns null and the Version constructor throws.
        /// </summary>
        public bool IsVersionLessThanFilePath(string version, string filePath)
        {
            Version current = new Version(version);
            Version latest = new Version(ParseVersion(filePath));

            return (current.CompareTo(latest) < 0);
        }
    }
}
