/*
 * Decodes binary tracker packets that arrive as C32ReceivedData into C32ProcessedData. The header
 * and tail are always decoded first, and the protocol number they yield picks a body decoder.
 * Location and alarm bodies share one dynamic ExpandoObject: the GPS decoder, then the LBS
 * decoder, then for alarms the terminal-status decoder each add fields to it. Multi-byte fields
 * are big-endian, so they are reversed before BitConverter reads them.
 */
using NLog;
using System.Dynamic;

namespace QuariVan;

public class C32Processor : TMProcessor
{
    private ILogger _logger;

    public C32Processor(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.getLogger(this);
    }

    /// <summary>
    /// The cast throws InvalidCastException if the caller passes any other TMClientReceivedData
    /// subtype.
    /// </summary>
    public override ProcessedData Process(TMClientReceivedData receivedData)
    {
        var processed = new C32ProcessedData();
        var data = (C32ReceivedData)receivedData;

        processHeaderTail(data, processed);

        // Protocol numbers 20 and 21, and any number not listed, return a result with only the
        // header and tail fields and no ContentObject.
        switch (processed.ProtocolNumber)
        {
            case 1:
                processLoginMessage(data, processed);
                break;
            case 18:
                processLocationData(data, processed);
                break;
            case 22:
                processAlarmData(data, processed);
                break;
            case 19:
                processStatusInformation(data, processed);
                break;
            case 20:
                break;
            case 21:
                break;
        }

        return processed;
    }


    /// <summary>
    /// Reads only the header and tail (protocol, length, serial, CRC), so ingress can decide on
    /// queueing and acking without decoding the content.
    /// </summary>
    public static C32ProcessedData ProcessHeader(C32ReceivedData data)
    {
        var processed = new C32ProcessedData();
        processHeaderTail(data, processed);
        return processed;
    }

    /// <summary>
    /// Reads byte 2 as the packet length and byte 3 as the protocol number. The serial number and
    /// error check are the two 16-bit big-endian words that occupy the six bytes before the final
    /// two. The packet must be at least six bytes long and hold bytes 2 and 3, or the copies throw.
    /// </summary>
    private static void processHeaderTail(C32ReceivedData data, C32ProcessedData processed)
    {
        processed.PacketLength = data.Data[2];
        processed.ProtocolNumber = data.Data[3];

        var length = data.Data.Length;

        var informationSerialNumberBytes = new byte[2];
        var idx = length - 6;
        Buffer.BlockCopy(data.Data, idx, informationSerialNumberBytes, 0, 2);
        Array.Reverse(informationSerialNumberBytes);
        processed.InformationSerialNumber = BitConverter.ToUInt16(informationSerialNumberBytes);

        var errorCheckBytes = new byte[2];
        var errCheckIdx = length - 6 + 2;
        Buffer.BlockCopy(data.Data, errCheckIdx, errorCheckBytes, 0, 2);
        Array.Reverse(errorCheckBytes);
        processed.ErrorCheck = BitConverter.ToUInt16(errorCheckBytes);
    }

    private void processLoginMessage(C32ReceivedData data, C32ProcessedData processed)
    {
        dynamic contentObject = new ExpandoObject();

        // The login content is the hex text of the content bytes. One leading '0' is dropped, so 8
        // bytes giving "0123456789012345" become a 15-digit string.
        var imei = Helper.BytesToHex(data.ContentBytes);
        if (imei.StartsWith('0'))
        {
            imei = imei.Substring(1);
        }

        contentObject.imei = imei;
        // The client's IMEI is only overwritten when decoding produced text, so an empty content
        // never clears a known IMEI.
        if (!string.IsNullOrEmpty(imei))
        {
            data.Client.IMEI = imei;
        }

        processed.ContentObject = contentObject;
    }

    /// <summary>
    /// Expects processed.ContentObject to already hold an ExpandoObject, because it only adds
    /// members to it.
    /// </summary>
    private void processGpsInformation(C32ReceivedData data, C32ProcessedData processed)
    {
        dynamic contentObject = processed.ContentObject;

        var yymmddhhmmssBytes = new byte[6];
        Buffer.BlockCopy(data.Data, 4, yymmddhhmmssBytes, 0, 6);
        var year = yymmddhhmmssBytes[0];
        var month = yymmddhhmmssBytes[1];
        var day = yymmddhhmmssBytes[2];
        var hour = yymmddhhmmssBytes[3];
        var minute = yymmddhhmmssBytes[4];
        var second = yymmddhhmmssBytes[5];
        // The year byte counts from 2000. An out-of-range month, day or time byte makes the
        // DateTime constructor throw ArgumentOutOfRangeException, which aborts the whole Process
        // call.
        int realYear = 2000 + year;
        var reportDate = new DateTime(realYear, month, day, hour, minute, second);
        reportDate = DateTime.SpecifyKind(reportDate, DateTimeKind.Utc);
        contentObject.ReportDate = reportDate;

        var quantityOfSatellites = data.Data[10];
        contentObject.QuantityGpsSatellites = quantityOfSatellites;

        var latitudeBytes = new byte[4];
        Buffer.BlockCopy(data.Data, 11, latitudeBytes, 0, 4);
        Array.Reverse(latitudeBytes);
        // The raw value divided by 30000 gives total minutes. Degrees are the whole sixties, and
        // the remainder becomes a fraction of a degree. For example, 27900000 gives 930 minutes,
        // which is 15 degrees plus 30/60, so the result is 15.5.
        double rawLatitudeValue = (BitConverter.ToUInt32(latitudeBytes, 0) / 30000f);
        var absDegreeLatitude = Math.Floor(rawLatitudeValue / 60);
        var absMinuteLatitude = rawLatitudeValue % 60;
        var absTotalLatitude = absDegreeLatitude + absMinuteLatitude / 60;
        contentObject.AbsoluteLatitude = absTotalLatitude;

        var longitudeBytes = new byte[4];
        Buffer.BlockCopy(data.Data, 15, longitudeBytes, 0, 4);
        Array.Reverse(longitudeBytes);
        double rawLongitudeValue = (BitConverter.ToUInt32(longitudeBytes, 0) / 30000f);
        var absDegreeLongitude = Math.Floor(rawLongitudeValue / 60);
        var absMinuteLongitude = rawLongitudeValue % 60;
        var absTotalLongitude = absDegreeLongitude + absMinuteLongitude / 60;
        contentObject.AbsoluteLongitude = absTotalLongitude;

        var speed = data.Data[19];
        contentObject.speed = speed;

        var courseStatusBytes = new byte[2];
        Buffer.BlockCopy(data.Data, 20, courseStatusBytes, 0, 2);
        Array.Reverse(courseStatusBytes);
        var courseStatus = BitConverter.ToUInt16(courseStatusBytes, 0);
        // Bits 0 to 9 of the course word are the angle (0 to 1023). Bit 10 marks north, bit 11
        // west, bit 12 a GPS fix and bit 13 differential positioning.
        contentObject.IsNorthLatitude = (courseStatus & 0b100_0000_0000) > 0;
        contentObject.IsWestLongitude = (courseStatus & 0b1000_0000_0000) > 0;
        contentObject.HasGpsPosition =
            (courseStatus & 0b1_0000_0000_0000) > 0;
        contentObject.GpsRealtimeDifferentialPositioning =
            (courseStatus & 0b10_0000_0000_0000) > 0;

        var courseAngle = (ushort)(courseStatus & 0b11_1111_1111);
        contentObject.AngleDirection = courseAngle;

        // The signed coordinates are derived from the absolute values, so they must be assigned
        // after the direction flags. South latitudes and west longitudes become negative.
        contentObject.Latitude = contentObject.IsNorthLatitude
            ? contentObject.AbsoluteLatitude
            : -1 * contentObject.AbsoluteLatitude;
        contentObject.Longitude = contentObject.IsWestLongitude
            ? -1 * contentObject.AbsoluteLongitude
            : contentObject.AbsoluteLongitude;

        contentObject.CourseStatus = courseStatus;
    }

    private void processLbsInformation(C32ReceivedData data, C32ProcessedData processed)
    {
        dynamic contentObject = processed.ContentObject;

        var lbsBytes = data.LBSBytes;
        var idx = 0;

        // A 9-byte LBS block starts with its own length byte. Any other length is read as starting
        // directly at the MCC, with the same field layout after it.
        if (lbsBytes.Length == 9)
        {
            var lbsLength = lbsBytes[idx++];
            contentObject.LbsLength = lbsLength;
        }

        var mccBytes = new byte[2];
        Buffer.BlockCopy(lbsBytes, idx, mccBytes, 0, 2);
        idx += 2;
        Array.Reverse(mccBytes);
        var mcc = BitConverter.ToUInt16(mccBytes, 0);
        contentObject.MCC = mcc;

        var mnc = lbsBytes[idx++];
        contentObject.MNC = mnc;

        var lacBytes = new byte[2];
        Buffer.BlockCopy(lbsBytes, idx, lacBytes, 0, 2);
        idx += 2;
        Array.Reverse(lacBytes, 0, lacBytes.Length);
        var lac = BitConverter.ToUInt16(lacBytes, 0);
        contentObject.LAC = lac;

        // The cell ID is a 3-byte big-endian field. It is copied behind a zero byte and then
        // reversed into little-endian order, so bytes 01 02 03 read as 0x010203 = 66051.
        var cellIdBytes = new byte[4];
        cellIdBytes[0] = 0;
        Buffer.BlockCopy(lbsBytes, idx, cellIdBytes, 1, 3);
        idx += 3;
        Array.Reverse(cellIdBytes);
        var cellId = BitConverter.ToUInt32(cellIdBytes);
        contentObject.CellId = cellId;
    }

    private void processLocationData(C32ReceivedData data, C32ProcessedData processed)
    {
        dynamic contentObject = new ExpandoObject();
        processed.ContentObject = contentObject;

        // The GPS decoder must run first. Both decoders write into the ExpandoObject set just
        // above, and the GPS decoder reads its fields from fixed offsets in Data.
        processGpsInformation(data, processed);
        processLbsInformation(data, processed);
    }


    private void processAlarmData(C32ReceivedData data, C32ProcessedData processed)
    {
        dynamic contentObject = new ExpandoObject();
        processed.ContentObject = contentObject;

        processGpsInformation(data, processed);
        processLbsInformation(data, processed);

        // The terminal block is read at the fixed offset 31. This relies on the GPS and LBS fields
        // before it filling bytes 4 through 30.
        processTerminalStatus(data, processed, 31);
    }

    /// <summary>
    /// Terminal information, voltage level, GSM signal and alarm/language, starting at idx: after
    /// the GPS and LBS blocks in alarm data, right after the protocol byte in status information.
    /// </summary>
    private void processTerminalStatus(C32ReceivedData data, C32ProcessedData processed, int idx)
    {
        dynamic contentObject = processed.ContentObject;

        var terminalInformationContent = data.Data[idx];
        contentObject.TerminalInfomationContent = terminalInformationContent;

        contentObject.IsOilAndElectricityDisconnected = (terminalInformationContent & 0b1000_0000) > 0;
        contentObject.IsGpsTrackingOn = (terminalInformationContent & 0b0100_0000) > 0;
        // Bits 3 to 5 hold the alarm code. The low-battery and power-cut checks mask only bits 3
        // and 4, so they ignore bit 5. For example, 0b0011_1000 sets both IsSos and
        // IsLowBatteryAlarm while IsShockAlarm stays false.
        contentObject.IsSos = (terminalInformationContent & 0b0010_0000) == 0b0010_0000;
        contentObject.IsLowBatteryAlarm = (terminalInformationContent & 0b0001_1000) == 0b0001_1000;
        contentObject.IsPowerCutAlarm = (terminalInformationContent & 0b0001_1000) == 0b0001_0000;
        contentObject.IsShockAlarm = (terminalInformationContent & 0b0011_1000) == 0b0000_1000;
        contentObject.IsNormal = (terminalInformationContent & 0b0011_1000) == 0b0000_0000;
        contentObject.IsChargeOn = (terminalInformationContent & 0b0000_0100) > 0;
        contentObject.IsAccHigh = (terminalInformationContent & 0b0000_0010) > 0;
        contentObject.IsActivated = (terminalInformationContent & 0b0000_0001) > 0;

        // Voltage level, GSM strength and the 16-bit big-endian alarm/language word follow the
        // status byte in that order, so idx + 4 must still fall inside Data.
        var voltageLevel = data.Data[idx + 1];
        contentObject.VoltageLevel = voltageLevel;

        var gsmSignalStrength = data.Data[idx + 2];
        contentObject.GsmSignalStrength = gsmSignalStrength;

        var alarmLanguageBytes = new byte[2];
        Buffer.BlockCopy(data.Data, idx + 3, alarmLanguageBytes, 0, 2);
        Array.Reverse(alarmLanguageBytes);
        var alarmLanguage = BitConverter.ToUInt16(alarmLanguageBytes);
        contentObject.AlarmLanguage = alarmLanguage;
    }

    private void processStatusInformation(C32ReceivedData data, C32ProcessedData processed)
    {
        dynamic contentObject = new ExpandoObject();
        processed.ContentObject = contentObject;

        // Offset 4 is the first byte after the protocol number, because a status packet carries no
        // GPS or LBS block.
        processTerminalStatus(data, processed, 4);
    }
}
