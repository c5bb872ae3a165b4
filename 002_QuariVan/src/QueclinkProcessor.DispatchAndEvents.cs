/*
 * Turns one received Queclink report into a QueclinkProcessedData object. Process accepts only
 * QueclinkReceivedData and passes it to ProcessData. ProcessData sends GL50B reports to that
 * model's processor. For other reports it reads the header into a new result, then switches on the
 * protocol name to a report parser that fills the same object. Several parsers pick a GL501M field
 * layout when the message holds exactly 26 commas and the standard layout otherwise. ProcessHeader
 * reuses the header step alone, with the same GL50B check, so both paths read headers by the same
 * rule.
 */
using NLog;
using System;
using System.Text.RegularExpressions;

namespace QuariVan
{
    public partial class QueclinkProcessor : TMProcessor
    {
        /// <summary>
        /// Any input that is not QueclinkReceivedData gives null. A matching object goes to
        /// ProcessData, which can also return null, so callers must handle null in both cases.
        /// </summary>
        public override ProcessedData Process(TMClientReceivedData data)
        {
            if (data is QueclinkReceivedData)
            {
                return ProcessData(data as QueclinkReceivedData);
            }

            return null;
        }

        /// <summary>
        /// Works in a fixed order: GL50B check, then header read, then one parser chosen by
        /// ProtocolName. Every parser writes into the same dest instance that the header step
        /// filled.
        /// </summary>
        public static QueclinkProcessedData ProcessData(QueclinkReceivedData data)
        {
            // The GL50B check runs before any header parsing because GL50B reports use their own
            // header rule. The result is cast with as, so a result of another type comes back as
            // null.
            if (QueclinkProcessorGL50B.IsGl50B(data))
            {
                return QueclinkProcessorGL50B.Instance.Process(data) as QueclinkProcessedData;
            }

            string dataString = data.ToASCII();

            QueclinkProcessedData dest = new QueclinkProcessedData();

            // A failed header read ends here with null. The switch below needs ProtocolName, and
            // the parsers never see a report whose header did not match.
            if (!processHeaderFields(data, dest)) return null;

            // A protocol name with no case falls through with no parser run. The caller then gets
            // dest with only the header and tail fields set, not null.
            switch (dest.ProtocolName)
            {
                case REPORT_GTTOW:
                    processGTTOW(data, dest);
                    break;
                case REPORT_GTGEO:
                    processGTGEO(data, dest);
                    break;
                case REPORT_GTSPD:
                    processGTSPD(data, dest);
                    break;
                case REPORT_GTRTL:
                    processGTRTL(data, dest);
                    break;
                case REPORT_GTDOG:
                    processGTDOG(data, dest);
                    break;
                case REPORT_GTIGL:
                    processGTIGL(data, dest);
                    break;
                case REPORT_GTVGL:
                    processGTVGL(data, dest);
                    break;
                case REPORT_GTNMR:
                    processGTNMR(data, dest);
                    break;
                case REPORT_GTHBM:
                    processGTHBM(data, dest);
                    break;
                case REPORT_GTFRI:
                    processGTFRI(data, dest);
                    break;
                case REPORT_GTEPS:
                    processGTEPS(data, dest);
                    break;
                case REPORT_GTGES:
                    processGTGES(data, dest);
                    break;
                case REPORT_GTINF:
                    processGTINF(data, dest);
                    break;
                case REPORT_GTGPS:
                    processGTGPS(data, dest);
                    break;
                case REPORT_GTALM:
                    // Alarm-type reports are logged at Info before they are parsed, so they show
                    // in the log even if parsing fills nothing.
                    logger.Info("GTALM Received");
                    processGTALM(data, dest);
                    break;
                case REPORT_GTALS:
                    logger.Info("GTALS Received");
                    processGTALS(data, dest);
                    break;
                case REPORT_GTCID:
                    processGTCID(data, dest);
                    break;
                case REPORT_GTCSQ:
                    processGTCSQ(data, dest);
                    break;
                case REPORT_GTVER:
                    processGTVER(data, dest);
                    break;
                case REPORT_GTBAT:
                    processGTBAT(data, dest);
                    break;
                case REPORT_GTTMZ:
                    processGTTMZ(data, dest);
                    break;
                case REPORT_GTGSV:
                    processGTGSV(data, dest);
                    break;
                case REPORT_GTATI:
                    processGTATI(data, dest);
                    break;
                case REPORT_GTPNA:
                    processGTPNA(data, dest);
                    break;
                case REPORT_GTPFA:
                    processGTPFA(data, dest);
                    break;

                case REPORT_GTPDP:
                    processGTPDP(data, dest);
                    break;
                case REPORT_GTMPN:
                    processGTMPN(data, dest);
                    break;
                case REPORT_GTMPF:
                    processGTMPF(data, dest);
                    break;
                case REPORT_GTBTC:
                    processGTBTC(data, dest);
                    break;
                case REPORT_GTSTC:
                    processGTSTC(data, dest);
                    break;
                case REPORT_GTBPL:
                    processGTBPL(data, dest);
                    break;
                case REPORT_GTSTR:
                    processGTSTR(data, dest);
                    break;
                case REPORT_GTSTT:
                    processGTSTT(data, dest);
                    break;
                case REPORT_GTIGN:
                    processGTIGN(data, dest);
                    break;
                case REPORT_GTIGF:
                    processGTIGF(data, dest);
                    break;
                case REPORT_GTVGN:
                    processGTVGN(data, dest);
                    break;
                case REPORT_GTVGF:
                    processGTVGF(data, dest);
                    break;
                case REPORT_GTIDN:
                    processGTIDN(data, dest);
                    break;
                case REPORT_GTSTP:
                    processGTSTP(data, dest);
                    break;
                case REPORT_GTLSP:
                    processGTLSP(data, dest);
                    break;
                case REPORT_GTIDF:
                    processGTIDF(data, dest);
                    break;
                case REPORT_GTGSM:
                    processGTGSM(data, dest);
                    break;
                case REPORT_GTCRA:
                    processGTCRA(data, dest);
                    break;
                case REPORT_GTASC:
                    processGTASC(data, dest);
                    break;
                case REPORT_GTGSS:
                    processGTGSS(data, dest);
                    break;
                case REPORT_GTRMD:
                    processGTRMD(data, dest);
                    break;

                case REPORT_GTUPC:
                    processGTUPC(data, dest);
                    break;
                case REPORT_GTEUC:
                    processGTEUC(data, dest);
                    break;
                case REPORT_GTCRD:
                    processGTCRD(data, dest);
                    break;
                case REPORT_GTOBD:
                    processGTOBD(data, dest);
                    break;

                case REPORT_GTOPN:
                    processGTOPN(data, dest);
                    break;
                case REPORT_GTOPF:
                    processGTOPF(data, dest);
                    break;
                case REPORT_GTJES:
                    processGTJES(data, dest);
                    break;
                case REPORT_GTOER:
                    processGTOER(data, dest);
                    break;
                case REPORT_GTOSM:
                    processGTOSM(data, dest);
                    break;

                case REPORT_GTHBD:
                    processGTHBD(data, dest);
                    break;
                case REPORT_GTBAA:
                    processGTBAA(data, dest);
                    break;
                case REPORT_GTLSA:
                    processGTLSA(data, dest);
                    break;
            }

            return dest;
        }

        /// <summary>
        /// Reads only the header and tail fields, so the listener can acknowledge and queue a report
        /// before the worker parses it in full. GL50B reports take that model's header rule, as in
        /// ProcessData. Null when the header cannot be read.
        /// </summary>
        public static QueclinkProcessedData ProcessHeader(QueclinkReceivedData data)
        {
            QueclinkProcessedData dest = new QueclinkProcessedData();
            // Uses the same IsGl50B test as ProcessData. A report acknowledged here is then read
            // by the same header rule when the worker parses it in full.
            bool hasHeader = QueclinkProcessorGL50B.IsGl50B(data)
                ? QueclinkProcessorGL50B.Instance.processHeaderFields(data, dest)
                : processHeaderFields(data, dest);
            return hasHeader ? dest : null;
        }

        /// <summary>
        /// Tries three patterns in a fixed order, and the first match wins. The first two return at
        /// once and never read the tail pattern. The third needs both the common-field match and
        /// the tail match. When the common match succeeds but the tail fails, dest already holds
        /// the header values while false is returned.
        /// </summary>
        public static bool processHeaderFields(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            string dataString = data.ToASCII();
            // Tried first, before the acknowledgement and common patterns. A message that could
            // match more than one pattern is therefore read by this one, and its VIN is set to
            // null.
            Match m = _rgxGtHbdFields.Match(dataString);
            if (m.Success)
            {
                dest.ProtocolName = m.Groups["ProtocolName"].ToString(); // GTHBD, BTAA
                dest.ProtocolVersion = m.Groups["ProtocolVersion"].ToString();
                dest.DeviceId = m.Groups["UniqueID"].ToString();
                dest.VIN = null;
                dest.DeviceName = m.Groups["DeviceName"].ToString();

                // Always true at this point. SendTimeHex and CountNumberHex are not written on
                // this path, so they keep whatever dest held before.
                return m.Success;
            }

            // Reached only when the first pattern fails. Like the first pattern, it sets VIN to
            // null and skips the tail fields.
            Match m2 = _rgxAckFields.Match(dataString);
            if (m2.Success)
            {
                dest.ProtocolName = m2.Groups["ProtocolName"].ToString(); // GTHBD, BTAA
                dest.ProtocolVersion = m2.Groups["ProtocolVersion"].ToString();
                dest.DeviceId = m2.Groups["UniqueID"].ToString();
                dest.VIN = null;
                dest.DeviceName = m2.Groups["DeviceName"].ToString();

                return m2.Success;
            }

            // The only pattern that reads a VIN group. Its success counts only together with the
            // tail match below.
            Match m1 = _rgxCommonFields.Match(dataString);
            if (m1.Success)
            {
                dest.ProtocolName = m1.Groups["ProtocolName"].ToString(); // GTIGL, GTVGL
                dest.ProtocolVersion = m1.Groups["ProtocolVersion"].ToString();
                dest.DeviceId = m1.Groups["UniqueID"].ToString();
                dest.VIN = m1.Groups["VIN"].ToString();
                dest.DeviceName = m1.Groups["DeviceName"].ToString();
            }

            // Runs even when the common pattern failed, so the send time and count fields can be
            // set on a result that is then rejected.
            Match m0 = _rgxTailFields.Match(dataString);
            if (m0.Success)
            {
                dest.SendTimeHex = m0.Groups["SendTime"].ToString();
                dest.CountNumberHex = m0.Groups["CountNumber"].ToString();
            }

            // Both matches are required. For example, a message with a valid common header but no
            // readable tail returns false, and ProcessData then returns null.
            return m1.Success && m0.Success;
        }

        /// <summary>
        /// Uses no report-specific fields. The standard position parser fills the whole result,
        /// following the field order listed below.
        /// </summary>
        private static void processGTTOW(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            //VIN
            //Device Name
            //Report ID
            //Report Count
            //Location Status
            //GPS Accuracy
            //Speed
            //Azimuth Degree
            //Altitude
            //Longitude or Uplink Downlink Latency for GPRS
            //Latitude or Estimate TTS for GPRS
            //UTC Time
            //MCC
            //MNC
            //LAC or TAC
            //Cell ID
            //Network Info
            //Accumulated mileage
            //Maximum cold time
            //Voltage
            //Revolutions per minute
            //Coolant Temperature
            //Send Time
            //Count Number
            processPositionReport(data, dest);
        }

        /// <summary>
        /// The comma count chooses the layout. A report with exactly 26 commas is read as GL501M,
        /// and any other count, such as 25 or 27, uses the standard position parser.
        /// </summary>
        private static void processGTGEO(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            if (data.CountCommas == 26)
            {
                processPositionReportGL501M(data, dest); //GL501M
            }
            else
            {
                processPositionReport(data, dest);
            }
            //VIN
            //Device Name
            //Report ID
            //Report Count
            //Location Status
            //GPS Accuracy
            //Speed
            //Azimuth Degree
            //Altitude
            //Longitude or Uplink Downlink Latency for GPRS
            //Latitude or Estimate TTS for GPRS
            //UTC Time
            //MCC
            //MNC
            //LAC or TAC
            //Cell ID
            //Network Info
            //Accumulated mileage
            //Maximum cold time
            //Voltage
            //Revolutions per minute
            //Coolant Temperature
            //Send Time
            //Count Number
        }

        /// <summary>
        /// Has no comma-count branch, so every speed report is read with the standard layout only.
        /// </summary>
        private static void processGTSPD(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            processPositionReport(data, dest);
        }

        /// <summary>
        /// Same layout rule as GTGEO: exactly 26 commas selects the GL501M parser, and any other
        /// count selects the standard one.
        /// </summary>
        private static void processGTRTL(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            if (data.CountCommas == 26)
            {
                processPositionReportGL501M(data, dest);
            }
            else
            {
                processPositionReport(data, dest);
            }
        }

        /// <summary>
        /// Same 26-comma rule as GTGEO and GTRTL. No fields beyond the shared position fields are
        /// read.
        /// </summary>
        private static void processGTDOG(QueclinkReceivedData data, QueclinkProcessedData dest)
        {

            if (data.CountCommas == 26)
            {
                processPositionReportGL501M(data, dest);
            }
            else
            {
                processPositionReport(data, dest);
            }
        }

        /// <summary>
        /// After the shared position fields are filled, the text is matched again with the standard
        /// position pattern to read ReportIDType as the ignition type. When that pattern does not
        /// match, IgnitionType is not written here.
        /// </summary>
        private static void processGTIGL(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            //VIN
            //Device Name
            //Report ID
            //Report Count
            //Location Status
            //GPS Accuracy
            //Speed
            //Azimuth Degree
            //Altitude
            //Longitude or Uplink Downlink Latency for GPRS
            //Latitude or Estimate TTS for GPRS
            //UTC Time
            //MCC
            //MNC
            //LAC or TAC
            //Cell ID
            //Network Info
            //Accumulated mileage
            //Maximum cold time
            //Voltage
            //Revolutions per minute
            //Coolant Temperature
            //Latest GPS Fix UTC time
            //Acceleration Value X
            //Acceleration Value Y
            //Acceleration Value Z
            //Odometer
            //Accumulated Working Hours
            //Battery Voltage
            //Battery Percentage
            //History GPS Fix Info
            //Send Time
            //Count Number
            processPositionReport(data, dest);

            string dataString = data.ToASCII();
            Match m = _rgxGtPosition.Match(dataString);
            if (m.Success)
            {
                int ignitionType;
                // TryParse decides the value. A group text of "1" stores 1, while an empty or
                // non-numeric group stores null, which clears any value set earlier.
                if (int.TryParse(m.Groups["ReportIDType"].ToString(), out ignitionType))
                {
                    dest.ContentObject.IgnitionType = ignitionType;

                }
                else
                {
                    dest.ContentObject.IgnitionType = null;
                }

            }
        }

        /// <summary>
        /// Same ignition-type step as GTIGL. It has no GL501M branch, so the standard pattern is
        /// always used for the second match.
        /// </summary>
        private static void processGTVGL(QueclinkReceivedData data, QueclinkProcessedData dest)
        {

            processPositionReport(data, dest);

            string dataString = data.ToASCII();
            Match m = _rgxGtPosition.Match(dataString);
            if (m.Success)
            {
                int ignitionType;
                if (int.TryParse(m.Groups["ReportIDType"].ToString(), out ignitionType))
                {
                    dest.ContentObject.IgnitionType = ignitionType;

                }
                else
                {
                    dest.ContentObject.IgnitionType = null;
                }

            }
        }

        /// <summary>
        /// Each layout pairs a position parser with its own pattern for the second match. The
        /// ReportIDType group is read from the pattern that fits the layout, and its number is
        /// stored as NonMovementType.
        /// </summary>
        private static void processGTNMR(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            if (data.CountCommas == 26)
            {
                processPositionReportGL501M(data, dest);

                string dataString = data.ToASCII();
                // Uses the GL501M pattern because the 26-comma layout is read by
                // processPositionReportGL501M. The second match stays on the same layout as the
                // first.
                Match m = _rgxGtPositionGl501m.Match(dataString);
                if (m.Success)
                {
                    // A non-numeric or empty group stores null instead of keeping an earlier
                    // number.
                    if (int.TryParse(m.Groups["ReportIDType"].ToString(), out int nonMovementReportId))
                    {
                        dest.ContentObject.NonMovementType = nonMovementReportId;
                    }
                    else
                    {
                        dest.ContentObject.NonMovementType = null;
                    }

                }
            }
            else
            {
                processPositionReport(data, dest);

                string dataString = data.ToASCII();
                // Standard-layout counterpart of the GL501M match above. The TryParse rule is the
                // same: a number is stored, and anything else becomes null.
                Match m = _rgxGtPosition.Match(dataString);
                if (m.Success)
                {
                    if (int.TryParse(m.Groups["ReportIDType"].ToString(), out int nonMovementReportId))
                    {
                        dest.ContentObject.NonMovementType = nonMovementReportId;

                    }
                    else
                    {
                        dest.ContentObject.NonMovementType = null;
                    }

                }
            }
        }

        /// <summary>
        /// Reads the shared position fields, then splits the two-character ReportIDType into
        /// HarshReportId and HarshReportType.
        /// </summary>
        private static void processGTHBM(QueclinkReceivedData data, QueclinkProcessedData dest)
        {
            processPositionReport(data, dest);

            string dataString = data.ToASCII();
            Match m = _rgxGtPosition.Match(dataString);
            if (m.Success)
            {
                string reportIdType = null;

                int? harshReportId = null;
                int? harshReportType = null;

                if (m.Groups["ReportIDType"].Success)
                {
                    reportIdType = m.Groups["ReportIDType"].ToString();

                    // Only a value of exactly two characters is split. For example, "21" gives id
                    // 2 and type 1, while "1" or "123" leaves both unset. Char.GetNumericValue
                    // returns -1 for a character that is not numeric.
                    if (!string.IsNullOrEmpty(reportIdType) && reportIdType.Length == 2)
                    {
                        harshReportId = (int)Char.GetNumericValue(reportIdType[0]);
                        harshReportType = (int)Char.GetNumericValue(reportIdType[1]);
                    }


                }

                // Each property is written only when its value was parsed. Otherwise this method
                // leaves them untouched, rather than setting them to null as the ignition and
                // non-movement parsers do.
                if (harshReportId.HasValue)
                    dest.ContentObject.HarshReportId = harshReportId.Value;
                if (harshReportType.HasValue)
                    dest.ContentObject.HarshReportType = harshReportType.Value;

            }
        }
    }

}
