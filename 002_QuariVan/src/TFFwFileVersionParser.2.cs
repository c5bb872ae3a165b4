/*
 * Derives a dotted version string from a firmware file name and compares a device's version
 * against it.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace QuariVan;

public class TFFwFileVersionParser:ITFFwFileVersionParser
{
    // TF_Product_41_14_1046.fw
    // TF_Product_14_1046.fw
    private const string PATTERN_FILENAME =@"(?:.*(?<Major>\d+?)_|.*?)(?<Minor>\d+?)_(?<Build>\d+?)\.fw";
    private IFileIoService _fileIoService;

    public TFFwFileVersionParser(IFileIoService fileIoService)
    {
        _fileIoService = fileIoService;
    }

    /// <summary>
    /// Matches the file name, not the full path, and the pattern is unanchored. When no Major is
    /// captured, only Minor.Build is returned. Example: TF_Product_14_1046.fw gives 14.1046. No
    /// match returns null.
    /// </summary>
    public string ParseVersion(string filePath)
    {
        var fx = _fileIoService.FileInfo(filePath);
        var fileName = fx["Name"].ToString();
        var rgx = new Regex(PATTERN_FILENAME);
        var matches = rgx.Match(fileName);
        if (!matches.Success) return null;

        var major = matches.Groups["Major"].Success ? matches.Groups["Major"].ToString() : null;
        var minor = matches.Groups["Minor"].ToString();
        var build = matches.Groups["Build"].ToString();

        var version = major != null ? $"{major}.{minor}.{build}" : minor + "." + build;

        return version;

    }

    /// <summary>
    /// True when the device version sorts strictly below the file's version. A non-matching file
    /// name yields null, which the Version constructor rejects with an exception.
    /// </summary>
    public bool IsVersionLessThanFilePath(string version, string filePath)
    {
        var deviceVersionObj = new Version(version);
            
        var fileTempVersion = ParseVersion(filePath);
        var fileVersionObj = new Version(fileTempVersion);
            
        return deviceVersionObj.CompareTo(fileVersionObj)<0;
    }
    
}
