/*
 * Parses the text payload of fuel-theft and status reports into a dynamic expando object held in
 * dest.ContentObject. processFuelTheft creates that object, while processInfoStatus and
 * processDriverInfo expect it to exist already and only add properties to it. Each step matches
 * regexes against dest.PayloadString and copies only the named groups that matched, so a field
 * missing from the payload is never defined on the object. processAnalogInfo then adds analog data
 * to the same object.
 */
using NLog;

using System;
using System.Collections.Concurrent;
using System.Dynamic;
using System.Net.Sockets;
using System.Numerics;
using System.Text.RegularExpressions;

namespace QuariVan
{
    public partial class TramigoLegacyProcessor : TramigoProcessor
    {
        private static void processFuelTheft(byte[] bytes, TramigoProcessedData dest, EReportType type)
        {
            dynamic ret = new ExpandoObject();
            // Stored on dest before parsing so that processAnalogInfo, which works through dest,
            // adds its fields to this same object.
            dest.ContentObject = ret;
            string payload = dest.PayloadString;
            var m = _rgxAnalgFuelTheft.Match(dest.PayloadString);
            // Falls back to the error form of the report; if neither form matches, no report
            // fields are set, but analog info and Type are still filled in.
            if (!m.Success)
                m = _rgxAnalgFuelTheftError.Match(dest.PayloadString);
            if (m.Success)
            {
                getMainReportCommonFields(ret, m);
                ret.HeaderString = "Fuel theft";
                // Each optional group becomes a property only when it matched; reading a property
                // that was never set on the expando throws at run time.
                if (m.Groups["Analog"].Success)
                {
                    ret.AnalogInfo = m.Groups["Analog"].ToString();
                }

                if (m.Groups["AnalogFuel"].Success)
                {
                    ret.AnalogFuel = m.Groups["AnalogFuel"].ToString();
                }

                if (m.Groups["AnalogFuelUnit"].Success)
                {
                    ret.AnalogFuelUnit = m.Groups["AnalogFuelUnit"].ToString();
                }

                if (m.Groups["AnalogPercentage"].Success)
                {
                    ret.AnalogPercentage = m.Groups["AnalogPercentage"].ToString();
                }

                if (m.Groups["AnalogPercentageLimit"].Success)
                {
                    ret.AnalogPercentageLimit = m.Groups["AnalogPercentageLimit"].ToString();
                }

                if (m.Groups["AnalogTimeLimit"].Success)
                {
                    ret.AnalogTimeLimit = m.Groups["AnalogTimeLimit"].ToString();
                }

                if (m.Groups["AnalogTimeLimitUnit"].Success)
                {
                    ret.AnalogTimeLimitUnit = m.Groups["AnalogTimeLimitUnit"].ToString();
                }
            }
            processAnalogInfo(bytes, dest);
            ret.Type = (int)type;
            dest.ContentObject = ret;

        }
        private static void processInfoStatus(byte[] bytes, TramigoProcessedData dest)
        {
            // Assumes ContentObject already holds an expando object; this method adds to it and
            // does not create it.
            dynamic ret = dest.ContentObject;
            string payload = dest.PayloadString;

            ret.SubType = "Status";

            Match m = _rgxStatusGps.Match(payload);
            if (m.Success)
            {
                ret.GPS = m.Groups["GPS"].ToString();
            }

            m = _rgxStatusGsm.Match(payload);
            if (m.Success)
            {
                ret.GSM = m.Groups["GSM"].ToString();
            }

            m = _rgxStatusBattery.Match(payload);
            if (m.Success)
            {
                ret.Battery = m.Groups["Battery"].ToString();
            }

            processDriverInfo(bytes, dest);
            processAnalogInfo(bytes, dest);
        }

        private static void processDriverInfo(byte[] bytes, TramigoProcessedData dest)
        {
            dynamic ret = dest.ContentObject;
            string payload = dest.PayloadString;

            Match m = _rgxStatusDriver.Match(payload);
            if (m.Success)
            {
                string driverName = m.Groups["DriverName"].ToString();
                string driverId = m.Groups["DriverID"].ToString();
                // A real name keeps both values. The placeholder name "No Driver" with ID "17"
                // gives an empty DriverName and DriverID "17". With no usable name and no ID,
                // nothing is set.
                if (!String.IsNullOrEmpty(driverName) && driverName != "No Driver")
                {
                    ret.DriverName = driverName;
                    ret.DriverID = driverId;
                }
                else if (!String.IsNullOrEmpty(driverId))
                {
                    ret.DriverName = "";
                    ret.DriverID = driverId;
                }
            }
        }
    }
}
