namespace QuariVan {
    /// <summary>
    /// Reads a major.minor.build version out of a firmware file name; callers must handle a null
    /// result when the name holds no version.
    /// </summary>
    public interface ITFFwFileVersionParser {
        /// <summary>
        /// Parses version from version file name. Version name is major.minor.build
        /// </summary>
        /// <param name="filePath">file path to get version</param>
        /// <returns>If no version string found null</returns>
        string ParseVersion(string filePath);

        /// <summary>
        /// Checks if version file name in directory is greater then version
        /// </summary>
        /// <param name="version">TMDevice version</param>
        /// <param name="filePath">file path to compare version</param>
        bool IsVersionLessThanFilePath(string version, string filePath);
    }
}
