/*
 * Decodes two binary report payloads into the dynamic content of a TramigoProcessedData. A TLD
 * report has a fixed 19-byte header followed by three UTF-8 strings whose lengths the header
 * gives. Each decoded TLD becomes an ExpandoObject appended to a TLDs list that the first call
 * creates on dest, so repeated calls accumulate entries. A compact location report is read at
 * fixed offsets and overwrites latitude, longitude, direction and speed on dest directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using NLog;
using Newtonsoft.Json;
using System.Dynamic;
using ExpandoObject = System.Dynamic.ExpandoObject;

namespace QuariVan
{
    public partial class TramigoM2Mv2Processor : TramigoProcessor
    {
        public static void processTldReport(byte[] bytes, TramigoProcessedData dest)
       
        {
            if (bytes == null || bytes.Length < 19)
                return;
            int tldPktId = (int)bytes[0];
            // BitConverter reads multi-byte fields in the platform's byte order.
            Int16 tldPtkLength = BitConverter.ToInt16(new byte[] { bytes[1], bytes[2] }, 0);
            // This gives the two bytes as dash-separated hex text, not as characters.
            string tldLangCode = BitConverter.ToString(new byte[] { bytes[3], bytes[4] });
            byte tldEncoding = bytes[5];
            byte tldPktClass = bytes[6];
            int referenceId = (int)BitConverter.ToInt32(new byte[] {
                        bytes[7],
                        bytes[8],
                        bytes[9],
                        bytes[10] },0);
            int tsLength = (int)BitConverter.ToInt16(new byte[] { bytes[11], bytes[12] }, 0);
            int landmarkLength = (int)BitConverter.ToInt16(new byte[] { bytes[13], bytes[14] }, 0);
            int countryLength = (int)BitConverter.ToInt16(new byte[] { bytes[15], bytes[16] }, 0);
            // Lengths are signed 16-bit values, so a set high bit makes them negative. The sum
            // uses long so it cannot overflow. Example: lengths 3, 5 and 2 need 29 bytes, with the
            // texts at bytes 19–21, 22–26 and 27–28.
            if (tsLength < 0 || landmarkLength < 0 || countryLength < 0 ||
                19L + tsLength + landmarkLength + countryLength > bytes.Length)
                return;
            string countryCode = System.Text.Encoding.UTF8.GetString(new byte[] { bytes[17], bytes[18] });          
            string ts = System.Text.Encoding.UTF8.GetString(bytes, 19, tsLength);
            string landmark = System.Text.Encoding.UTF8.GetString(bytes, 19 + tsLength, landmarkLength);
            string country = System.Text.Encoding.UTF8.GetString(bytes, 19 + tsLength + landmarkLength, countryLength);
            // Add List of TLDs array if doesn't exist yet!
            if (!dest.HasProperty("TLDs"))
                dest.ContentObject.TLDs = new List<ExpandoObject>();

            List<ExpandoObject> tldCollection = dest.ContentObject.TLDs; ;
            dynamic newTld = new ExpandoObject();
            newTld.MsgId = tldPktId;
            newTld.TldLanguage = tldLangCode;
            newTld.Encoding = tldEncoding;
            newTld.ClassType = tldPktClass;
            newTld.TldReferenceId = referenceId; // landmark reference id    


            // Process Country Code
            newTld.CountryCode = countryCode;

            string g_name = ts.Trim();
            newTld.Name1 = g_name;

            string g_name_2 = landmark.Trim();
            newTld.Name2 = g_name_2;

            string g_name_3 = country.Trim();
            newTld.Name3 = g_name_3;


            // Empty pieces are dropped before joining, so "Park", "", "Town", "XX" gives "Park,
            // Town, XX" with no doubled separators.
            string[] landmarkStr = new string[] {
                System.Text.Encoding.UTF8.GetString(bytes, 19, tsLength).Trim(),
                System.Text.Encoding.UTF8.GetString(bytes, 19 + tsLength, landmarkLength).Trim(),
                System.Text.Encoding.UTF8.GetString(bytes, 19 + tsLength + landmarkLength, countryLength).Trim(),
                countryCode.Trim()}
            .Where(x => !string.IsNullOrEmpty(x)).ToArray();

            newTld.Landmark = Helper.ClearInvalidByteSequence(String.Join(", ", landmarkStr).Trim());
            tldCollection.Add(newTld);
        }
 
        public static void processCompactLocationReport(byte[] bytes, TramigoProcessedData dest)
        {
            // Expects at least 13 bytes. There is no length check, so a shorter array makes the
            // index or BitConverter throw.
            byte header = bytes[0];
            // Coordinates are integers scaled by 0.00001, so 1234567 becomes 12.34567.
            double lat = Math.Round((BitConverter.ToInt32(bytes,1) * 0.00001), 6);
            double lon = Math.Round((BitConverter.ToInt32(bytes, 5) * 0.00001), 6);
            int speed = (int)BitConverter.ToInt16(bytes, 9);
            // Heading is the two-byte field right after speed, which sits at byte 9.
            int heading = (int)BitConverter.ToInt16(bytes, 11);
            // fill output for Location Report -- will be used to update Asset Location
            dest.ContentObject.Latitude = lat.ToString();
            dest.ContentObject.Longitude = lon.ToString();
            dest.ContentObject.DirectionInt = heading;
            dest.ContentObject.Direction = Helper.degreeToDirection(heading);
            // The raw speed is multiplied by 1000, so 5 is stored as 5000.
            dest.ContentObject.Speed = Math.Round((decimal)(speed * 1000),2);
        }
    }
}
