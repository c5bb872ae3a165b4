/*
 * Converts received data to ASCII, matches it against a regular expression and, on success, fills
 * a dynamic object with common and further fields for the destination.
 */
using Microsoft.Extensions.DependencyInjection;
using NLog;
using System.Dynamic;
using System.Text.RegularExpressions;

namespace QuariVan
{
    public partial class QueclinkProcessor : TMProcessor
    {
        static void processGTLSA(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            string asciiData = data.ToASCII();
            var match = _rgxGtLsa.Match(asciiData);
            dynamic output = new ExpandoObject();
            if (match.Success)
            {
                processCommonFields(match, output);
                processOtherGl501m(match, output);
            }
            // Runs even when the match fails, so the destination then gets an empty object, not
            // null.
            dest.ContentObject = output;
        }
    }
}
