/*
 * Turns the text payload of legacy tracker messages into dynamic result objects. processAnalogInfo
 * adds analog fields to the existing dest.ContentObject by trying three regex patterns in turn and
 * stopping at the first match. processLegacyInfoGeneric builds a new ExpandoObject instead,
 * holding an optional timestamp, Type 0 and the payload text with _rgxEof matches removed, and
 * then replaces dest.ContentObject with it. Neither method reads the bytes argument.
 */
using System;
using System.Linq;


using System.Text.RegularExpressions;

using NLog;

using Microsoft.Extensions.Configuration;

namespace QuariVan
{
    public partial class TramigoLegacyProcessor : TramigoProcessor
    {
        /// <summary>
        /// dest.ContentObject must already be a dynamic object that accepts new members; if no
        /// pattern matches, nothing is added.
        /// </summary>
        private static void processAnalogInfo(byte[] bytes, TramigoProcessedData dest)
        {
            dynamic mydyn = dest.ContentObject;
            String mystr = dest.PayloadString;

            Match m = null;
            
            //Voltage Only            
            m = _rgxAnalogVoltageOnly.Match(mystr);
            if (m.Success)
            {
                mydyn.AnalogInfo = m.Groups["Analog"].ToString();

                mydyn.AnalogDataV = m.Groups["AnalogDataV"].ToString();
                mydyn.AnalogDataVUnit = m.Groups["AnalogDataVUnit"].ToString();
                
                return;
            }

            // Tried only when voltage-only fails, so a payload matching both patterns gets no
            // AnalogPercentage.
            m = _rgxAnalogVoltagePercentage.Match(mystr);
            if (m.Success)
            {
                mydyn.AnalogInfo = m.Groups["Analog"].ToString();

                mydyn.AnalogDataV = m.Groups["AnalogDataV"].ToString();
                mydyn.AnalogDataVUnit = m.Groups["AnalogDataVUnit"].ToString();
                mydyn.AnalogPercentage = m.Groups["AnalogPercentage"].ToString();
                
                return;
            }

            m = _rgxAnalogFuelPercentage.Match(mystr);
            if (m.Success)
            {
                mydyn.AnalogInfo = m.Groups["Analog"].ToString();

                mydyn.AnalogFuel = m.Groups["AnalogFuel"].ToString();
                mydyn.AnalogFuelUnit = m.Groups["AnalogFuelUnit"].ToString();
                mydyn.AnalogPercentage = m.Groups["AnalogPercentage"].ToString();
                
                return;
            }
        }        

        private static void processLegacyInfoGeneric(byte[] bytes, TramigoProcessedData dest)
        {
            dynamic dyn = new System.Dynamic.ExpandoObject();

            var matchesTimestamp = _rgxTimestamp.Matches(dest.PayloadString);
            // When several timestamps appear, the last one wins; with none, both timestamp fields
            // stay unset.
            Match mTimestamp = matchesTimestamp.LastOrDefault();

            if (
                mTimestamp != null && mTimestamp.Success
                && !string.IsNullOrEmpty(mTimestamp.Groups["TStmp"].Value)
                )
            {
                dyn.TimestampStr = mTimestamp.Groups["TStmp"].ToString();

                dyn.Timestamp =
                    Helper.GetTramigoTimestampFix(dyn.TimestampStr);
            }

            dyn.Type = 0;

            String payloadAsString = dest.PayloadString;

            payloadAsString = _rgxEof.Replace(payloadAsString, "");

            dyn.Info_Details = payloadAsString;

            // This replaces the previous content object, so any analog fields already set on it
            // are lost.
            dest.ContentObject = dyn;
        }
    }
}
