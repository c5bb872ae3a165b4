/*
 * Parses a GTOBD report held in the received data into an ExpandoObject and stores it on the
 * destination as its content object. The comma count picks one of three regexes, so reports with
 * 38 or 30 commas get their own patterns and any other count falls back to the general one. On a
 * match, processCommonFields fills the shared fields first, then each OBD field is copied as its
 * raw text plus, where numeric, a parsed value. When the match fails, the destination is left
 * unchanged.
 */
using System.Dynamic;
using System.Linq.Expressions;
using System.Numerics;
using System.Text.RegularExpressions;

namespace QuariVan
{
    public partial class QueclinkProcessor : TMProcessor
    {
        private static void processGTOBD(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            string str = data.ToASCII();
            Match match = null;

            // CountCommas must agree with the text from ToASCII, because it alone decides which
            // pattern parses that text.
            if (data.CountCommas == 38)
            {
                match = _rgxGtObd38WithLoc.Match(str);
            }
            else if (data.CountCommas == 30)
            {
                match = _rgxGtObd30WithMcc.Match(str);
            }
            else
            {
                match = _rgxGtObd.Match(str);
            }

            if (match.Success)
            {
                dynamic dynamicObj = new ExpandoObject();
                // Shared fields go in before the OBD fields, so an OBD field with the same name
                // would overwrite them.
                processCommonFields(match, dynamicObj);

                dynamicObj.VIN = match.Groups["VIN2"].ToString();
                dynamicObj.SupportedPIDs = match.Groups["SupportedPIDs"].ToString();
                logger.Info("Engine RPM: " + match.Groups["EngineRPM"].ToString());
                dynamicObj.EngineRPMStr = match.Groups["EngineRPM"].ToString();

                // fval and jSlider are reused for every parse, so only the value from the line
                // just above each assignment is used.
                float fval = 0;
                // Each numeric field follows one rule: the raw string stays in the Str property,
                // and a failed parse, such as an empty group, stores null rather than 0.
                if (float.TryParse((string)dynamicObj.EngineRPMStr, out fval))
                    dynamicObj.EngineRPM = fval;
                else dynamicObj.EngineRPM = null;

                // Only the exact text "1" gives true, so an empty or any other value gives false.
                dynamicObj.OBDConnection = (match.Groups["OBDConnection"].ToString() == "1" ? true : false);
                // Commas are stripped before parsing, so "12,500" becomes 12500, which is stored
                // as millivolts.
                dynamicObj.OBDPowerVoltageStr = match.Groups["OBDPowerVoltage"].ToString().Replace(",", "");
                int jSlider = 0;
                if (int.TryParse((string)dynamicObj.OBDPowerVoltageStr, out jSlider))
                    dynamicObj.OBDPowerVoltagemV = jSlider;
                else dynamicObj.OBDPowerVoltagemV = null;

                dynamicObj.VehicleSpeedStr = match.Groups["VehicleSpeed"].ToString();
                if (float.TryParse((string)dynamicObj.VehicleSpeedStr, out fval))
                    dynamicObj.VehicleSpeed = fval;
                else dynamicObj.VehicleSpeed = null;

                dynamicObj.EngineTemperatureStr = match.Groups["EngineTemperature"].ToString();
                if (int.TryParse((string)dynamicObj.EngineTemperatureStr, out jSlider))
                    dynamicObj.EngineTemperature = jSlider;
                else dynamicObj.EngineTemperature = null;

                dynamicObj.FuelConsumptionStr = match.Groups["FuelConsumption"].ToString();
                if (float.TryParse((string)dynamicObj.FuelConsumptionStr, out fval))
                    dynamicObj.FuelConsumption = fval;
                else dynamicObj.FuelConsumption = null;

                // Mal Function Indicator Lamp
                dynamicObj.DTCsClearedDistanceStr = match.Groups["DTCsClearedDistance"].ToString();
                if (float.TryParse((string)dynamicObj.DTCsClearedDistanceStr, out fval))
                    dynamicObj.DTCsClearedDistance = fval;
                else dynamicObj.DTCsClearedDistance = null;

                dynamicObj.MILActivatedDistanceStr = match.Groups["MILActivatedDistance"].ToString();
                if (float.TryParse((string)dynamicObj.MILActivatedDistanceStr, out fval))
                    dynamicObj.MILActivatedDistance = fval;
                else dynamicObj.MILActivatedDistance = null;

                dynamicObj.MILStatus = (match.Groups["MILStatus"].ToString() == "1" ? true : false);

                dynamicObj.NumberOfDTCsStr = match.Groups["NumberOfDTCs"].ToString();
                if (int.TryParse((string)dynamicObj.NumberOfDTCsStr, out jSlider))
                    dynamicObj.NumberOfDTCs = jSlider;
                else dynamicObj.NumberOfDTCs = null;

                dynamicObj.DiagnosticTroubleCodes = match.Groups["DiagnosticTroubleCodes"].ToString();
                dynamicObj.ThrottlePositionStr = match.Groups["ThrottlePosition"].ToString();
                if (float.TryParse((string)dynamicObj.ThrottlePositionStr, out fval))
                    dynamicObj.ThrottlePosition = fval;
                else dynamicObj.ThrottlePosition = null;

                dynamicObj.EngineLoadStr = match.Groups["EngineLoad"].ToString();
                if (float.TryParse((string)dynamicObj.EngineLoadStr, out fval))
                    dynamicObj.EngineLoad = fval;
                else dynamicObj.EngineLoad = null;

                dynamicObj.FuelLevelInputStr = match.Groups["FuelLevelInput"].ToString();
                // Unlike the other fields, a failed parse or a value outside 0 to 100, such as
                // 105, leaves FuelLevelInput unset rather than null, so readers must check that
                // the property exists.
                if (float.TryParse((string)dynamicObj.FuelLevelInputStr, out fval) && fval >= 0f && fval <= 100f)
                    dynamicObj.FuelLevelInput = fval;

                // The protocol is kept only as text and is never parsed.
                dynamicObj.OBDProtocolStr = match.Groups["OBDProtocol"].ToString();
                dest.ContentObject = dynamicObj;
            }
        }

    }
}
