/*
 * Contract for reading the version of a FW file from its path and for testing whether a version
 * string is less than that file's version.
 */
namespace QuariVan
{
    public interface ITFFwFileVersionParser
    {
        string ParseVersion(string filePath);
        bool IsVersionLessThanFilePath(string version, string filePath);
    }
}
