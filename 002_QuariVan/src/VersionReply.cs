using System.Text.RegularExpressions;
using QuariVan.EF;

namespace QuariVan
{
    /// <summary>
    /// Marks a report whose text is a device's answer to the version command, for example
    /// "T24: Firmware version: 1.2.3, LD: ...": the header becomes "Version" and the firmware goes
    /// into the extended data.
    /// </summary>
    public static class VersionReply
    {
        private static readonly Regex _rgxVersion = new Regex(@"^(?:[^:,]*:\s)?[^:,]*\b(?:firmware|version)\b[^:,]*:\s(?<Firmware>\w+(?:\.\w+)+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static void Apply(string text, LocationReport lr, ExtendedReport er)
        {
            if (string.IsNullOrEmpty(text))
                return;

            var m = _rgxVersion.Match(text);
            if (!m.Success)
                return;

            lr.HeaderString = "Version";
            er.AddData("Firmware", m.Groups["Firmware"].Value);
        }
    }
}
