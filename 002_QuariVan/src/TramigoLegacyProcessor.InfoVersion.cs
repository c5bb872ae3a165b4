/*
 * Parses a legacy version-report payload into a dynamic object that is attached to the processed
 * data. The method reads dest.PayloadString and matches it against _rgxVersionReport. On a match
 * it copies the regex's named capture groups into properties and converts the timestamp text. It
 * returns whether the match succeeded.
 */
using System;
using System.Text.RegularExpressions;

namespace QuariVan
{
    public partial class TramigoLegacyProcessor : TramigoProcessor
    {
        private static bool processLegacyInfoVersion(byte[] bytes, TramigoProcessedData dest)
        {
            dynamic data = new System.Dynamic.ExpandoObject();

            // The object is attached before matching, so a failed match still leaves dest holding
            // an object with only Info_Details set.
            dest.ContentObject = data;

            string payload = dest.PayloadString;

            data.Info_Details = payload;

            var matchReport = _rgxVersionReport.Match(payload);

            if (matchReport.Success)
            {
                data.Type = 0;
                data.SubType = "Version";

                // A group that captured nothing gives an empty string here, not null.
                data.Firmware = matchReport.Groups["Firmware"].ToString();
                data.LocationDirectory = matchReport.Groups["LocationDirectory"].ToString();
                data.LocationDirectoryName = matchReport.Groups["LocationDirectoryName"].ToString();
                data.LocationDirectoryVersion = matchReport.Groups["LocationDirectoryVersion"].ToString();
                data.LanguageFile = matchReport.Groups["LanguageFile"].ToString();
                data.LanguageFileName = matchReport.Groups["LanguageFileName"].ToString();
                data.LanguageFileVersion = matchReport.Groups["LanguageFileVersion"].ToString();
                data.GSM = matchReport.Groups["GSM"].ToString();
                data.IMEI = matchReport.Groups["IMEI"].ToString();
                data.IMSI = matchReport.Groups["IMSI"].ToString();
                data.TimestampStr = matchReport.Groups["Timestamp"].ToString();

                // TimestampStr is dynamic, so this helper call is bound at run time.
                data.Timestamp = Helper.GetTramigoTimestampFix(data.TimestampStr);
                return true;
            }
            // False means the payload did not match the version-report pattern.
            return false;
        }
    }
}
