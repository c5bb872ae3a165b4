/*
 * Decodes three device report bodies from raw bytes into the dynamic ContentObject of a
 * TramigoProcessedData. Each method reads fields at fixed offsets and assigns them as named
 * properties. A console report normally becomes free text, and that text is also stored as the
 * payload. A trip event instead yields a timestamp plus a CANBUS block, which is unescaped and
 * passed to the shared canbusProcessor to fill the same destination.
 */
using System.Text;
using NodaTime;
using NodaTime.Extensions;

namespace QuariVan;

public partial class TramigoM2Mv2Processor : TramigoProcessor
{
    public static void processZoneReport(byte[] bytes, TramigoProcessedData dest)
    {
        dynamic destContent = dest.ContentObject;
        int zoneFlag = bytes[1];
        destContent.ZoneFlag = zoneFlag;
        destContent.Type = 16;
        // The name length is two bytes at offset 2, read in the machine's byte order by
        // BitConverter, and the name itself starts at offset 4.
        int zoneNameLength = BitConverter.ToInt16(bytes, 2);
        destContent.ZoneNameLength = zoneNameLength;
        // Clamping keeps the read inside the buffer: a declared length of 50 in a 30-byte buffer
        // reads only 26 bytes.
        string zoneName = Encoding.UTF8.GetString(bytes, 4, Math.Clamp(zoneNameLength, 0, bytes.Length - 4));
        destContent.ZoneName = zoneName;
        destContent.HeaderString = zoneName;
    }
    
    // cmd=0x20 Analog & OneWire sync data report
    public static void processAnalogOneWireReport(byte[] bytes, TramigoProcessedData dest)
    {
        dynamic destContent = dest.ContentObject;
        byte _Num_AnalogRecord = bytes[0];

        // A Type already set on the destination is kept.
        if (!dest.HasProperty<int>("Type"))
            destContent.Type = 0;
        
        string drvId = BitConverter.ToString(bytes, 1, 8).Replace("-", "");
        // A leading zero byte is dropped by keeping the last 14 hex digits, so "00" followed by 14
        // digits becomes just those 14 digits.
        if (drvId.StartsWith("00")) drvId = drvId.Substring(Math.Max(0, drvId.Length - 14));
        destContent.DriverID = drvId;
        destContent.DriverName = "";

        string _TempSensor1Id = BitConverter.ToString(bytes, 9, 8);
        destContent.TempSensor1Id = _TempSensor1Id;

        // Values are in hundredths, so raw 2350 gives 23.50, while 32767 marks no reading and
        // leaves the property unset.
        var temp1Raw = BitConverter.ToInt16(bytes, 17);
        if(temp1Raw != 32767)
            destContent.TempSensor1Value = Math.Round(temp1Raw / 100m, 2);

        string _TempSensor2Id = BitConverter.ToString(bytes, 19, 8);
        destContent.TempSensor2Id = _TempSensor2Id;

        var temp2Raw = BitConverter.ToInt16(bytes, 27);
        if(temp2Raw != 32767)
            destContent.TempSensor2Value = Math.Round(temp2Raw / 100m, 2);
        
        string _TempSensor3Id = BitConverter.ToString(bytes, 29, 8);
        destContent.TempSensor3Id = _TempSensor3Id;

        var temp3Raw = BitConverter.ToInt16(bytes, 37);
        if(temp3Raw != 32767)
            destContent.TempSensor3Value = Math.Round(temp3Raw / 100m, 2);

        // The last field ends at offset 40, so the body needs at least 41 bytes.
        uint analogData = BitConverter.ToUInt16(bytes, 39);
        if (analogData != ANALOG_CLEARED)
            destContent.AnalogData = analogData;
    }
    
    public static void processConsoleReport(byte[] bytes, TramigoProcessedData dest)
    {
        dynamic destContent = dest.ContentObject;
        
        var requestCode = bytes[0];
        int dataLength = BitConverter.ToInt16(bytes, 1);
        destContent.DataLength = dataLength;
        
        int serverCommandId = bytes[4];
        destContent.ResultCode = serverCommandId;
        var resultCode = bytes[5];

        // Buffers shorter than 12 bytes give 0, which never matches 126 and so take the text
        // branch.
        var sysTimeIndex = bytes.Length < 12 ? 0 : bytes[MSG_TSTMP_OFFSET]; //Trip Events have packet id 126 and ts below 
        if (resultCode == 1 && sysTimeIndex == 126)//Trip Event
        {
            destContent.Type = EReportType.Canbus;

            byte[] TS = new byte[4];
            Array.Copy(bytes, 6, TS, 0, 4);
            var timestampUnix = DateTimeOffset.FromUnixTimeSeconds(BitConverter.ToInt32(TS));
            var timestampUtc = timestampUnix.UtcDateTime;
            destContent.ObdUtcTimestamp = timestampUtc;

            // Six bytes of the declared length come before the CANBUS data. If the remainder is
            // negative or runs past the buffer after MSG_TSTMP_OFFSET, only the timestamp is kept.
            int canbusLength = dataLength - 6;
            if (canbusLength < 0 || canbusLength > bytes.Length - MSG_TSTMP_OFFSET)
                return;

            var canbus_bytes = new byte[canbusLength];
            Array.Copy(bytes, MSG_TSTMP_OFFSET, canbus_bytes, 0, canbusLength);
            dest.PayloadBytes = null; // to use ContentObject of CanbusKD031Processor
            // Unescaping happens after the bounds check, so that check applies to the escaped
            // length.
            canbus_bytes = CanbusKD031EscapeData.Unescape(canbus_bytes);
            canbusProcessor.Process(canbus_bytes, dest);
            return;
        }

        int type = bytes[3];
        destContent.Type = type;

        // The text starts at offset 5, and its length is clamped to what remains of the buffer.
        string messageText = Encoding.UTF8.GetString(bytes, 5, Math.Clamp(dataLength, 0, bytes.Length - 5));
        destContent.Info_Details = messageText;
        // The payload is the decoded text re-encoded as UTF-7, not the raw bytes.
        dest.PayloadBytes = Encoding.UTF7.GetBytes(messageText);
    }
}
