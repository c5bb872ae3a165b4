
/*
 * Parses raw frames from the device into BlackRockProcessedData, choosing a parser by the protocol
 * byte. TryGetProtocolHeader reads the protocol number and serial number first, and every parser
 * then adds lengthShift, so 0x79 0x79 frames read each field one byte later than 0x78 0x78 frames.
 * Login frames also write the decoded IMEI onto the client, where GetImei finds it for later
 * frames. BuildAck and GetMessageSequenceNumberBytes work on the same framing to produce replies.
 */
namespace QuariVan;

/// <summary>
/// Processor for Blackrock GPS protocol messages.
/// Parses login, heartbeat, GPS positioning, and alarm packets.
/// </summary>
public class BlackRockProcessor : IProcessor<BlackRockProcessedData>
{
    /// <summary>
    /// Used only to warn about timestamps that cannot form a valid date.
    /// </summary>
    NLog.ILogger _logger;

    public BlackRockProcessor(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.getLogger(this);
    }

    public BlackRockProcessedData Process(TMClientReceivedData data)
    {
        return Process(data.Data, data);
    }

    /// <summary>
    /// Login packets are decoded and the IMEI is also stored on the client. Other packets fall back
    /// to the IMEI already stored on the client. Twelve bytes are needed to reach index 11.
    /// </summary>
    public string GetImei(TMClientReceivedData data)
    {
        byte[] bytes = data.Data;
        // Under five bytes no protocol byte can be read, so the IMEI stored on the client is
        // returned, or null when there is no client.
        if (bytes == null || bytes.Length < 5)
        {
            return data.Client?.IMEI;
        }

        // Login packet: start(2) + length(1) + protocol(1) + IMEI(8) + ...
        // Protocol byte is at index 3 for standard headers, 4 for extended ones
        if (TryGetProtocolHeader(bytes, out byte protocolNumber, out _) && protocolNumber == BlackRockConstants.PROTOCOL_LOGIN && bytes.Length >= 12)
        {
            string imei = decodeLoginImei(bytes);
            if (data.Client != null) data.Client.IMEI = imei;
            return imei;
        }

        return data.Client?.IMEI;
    }

    /// <summary>
    /// Reads the protocol number (offset 3 for standard, 4 for extended start bit 0x79) and the serial number.
    /// </summary>
    public static bool TryGetProtocolHeader(byte[] bytes, out byte protocolNumber, out ushort serialNumber)
    {
        protocolNumber = 0;
        serialNumber = 0;

        if (bytes == null || bytes.Length < 5)
        {
            return false;
        }

        // The offset check uses the literal 0x79 pair, the same test lengthShift makes with
        // START_BIT_EXTENDED.
        int protocolOffset = (bytes[0] == 0x79 && bytes[1] == 0x79) ? 4 : 3;
        if (bytes.Length <= protocolOffset)
        {
            return false;
        }

        protocolNumber = bytes[protocolOffset];
        if (bytes.Length >= 6)
        {
            // The serial is the big-endian pair just before the four bytes of CRC and stop bytes:
            // a frame ending 00 0A c c 0D 0A gives 10.
            serialNumber = (ushort)((bytes[bytes.Length - 6] << 8) | bytes[bytes.Length - 5]);
        }
        return true;
    }

    /// <summary>
    /// 1 for a 0x79 0x79 packet, whose two-byte length moves every later byte one on; 0 for 0x78 0x78.
    /// </summary>
    private static int lengthShift(byte[] bytes)
    {
        // Parsers add this to each fixed offset, so a GPS timestamp read from index 4 moves to
        // index 5 in an extended frame.
        return bytes[0] == BlackRockConstants.START_BIT_EXTENDED && bytes[1] == BlackRockConstants.START_BIT_EXTENDED ? 1 : 0;
    }

    private static string decodeLoginImei(byte[] bytes)
    {
        // IMEI bytes are at indices 4–11 (5–12 after the two-byte length of 0x79 0x79), 8 bytes, leading nibble dropped
        int offset = BlackRockConstants.OFFSET_LOGIN_TERMINAL_ID + lengthShift(bytes);
        byte[] imeiBytes = new byte[BlackRockConstants.LOGIN_TERMINAL_ID_LENGTH];
        Array.Copy(bytes, offset, imeiBytes, 0, BlackRockConstants.LOGIN_TERMINAL_ID_LENGTH);
        // ToString gives hex pairs joined by dashes; removing the dashes leaves 16 hex digits, and
        // dropping the first leaves 15. For example, bytes 03 51 60 80 12 34 56 78 give
        // "351608012345678".
        return BitConverter.ToString(imeiBytes).Replace("-", "").Remove(0, 1);
    }

    /// <summary>
    /// Returns null when the header cannot be read; an unknown protocol still returns a result
    /// holding only the protocol and serial numbers.
    /// </summary>
    public BlackRockProcessedData Process(byte[] bytes, TMClientReceivedData args)
    {
        if (!TryGetProtocolHeader(bytes, out byte protocolNumber, out ushort serial))
        {
            return null;
        }

        BlackRockProcessedData result = new BlackRockProcessedData();
        result.ProtocolNumber = protocolNumber;
        result.SerialNumber = serial;

        switch (protocolNumber)
        {
            case BlackRockConstants.PROTOCOL_LOGIN:
                ProcessLoginPacket(bytes, result, args);
                break;

            case BlackRockConstants.PROTOCOL_HEARTBEAT:
                ProcessHeartbeatPacket(bytes, result);
                break;

            case BlackRockConstants.PROTOCOL_GPS:
                ProcessGpsPacket(bytes, result);
                break;

            case BlackRockConstants.PROTOCOL_ALARM:
                ProcessAlarmPacket(bytes, result);
                break;

            case BlackRockConstants.PROTOCOL_ALARM_LBS:
                ProcessAlarmLbsPacket(bytes, result);
                break;
        }

        return result;
    }

    public void ProcessLoginPacket(byte[] bytes, BlackRockProcessedData result, TMClientReceivedData args)
    {
        // Login: [78 78][len][01][IMEI:8][sn:2][CRC:2][0D 0A]
        if (bytes.Length < 12)
        {
            return;
        }

        string imei = decodeLoginImei(bytes);
        result.IMEI = imei;

        if (args.Client != null)
        {
            // Storing the IMEI here lets GetImei answer for heartbeat, GPS and alarm frames, which
            // carry no IMEI.
            args.Client.IMEI = imei;
        }
    }

    public void ProcessHeartbeatPacket(byte[] bytes, BlackRockProcessedData result)
    {
        // Heartbeat: [78 78][len][13][status][voltage][gsm]...[sn:2][CRC:2][0D 0A]
        if (bytes.Length < 10)
        {
            return;
        }

        int shift = lengthShift(bytes);
        byte terminalStatus = bytes[BlackRockConstants.OFFSET_HEARTBEAT_TERMINAL_INFO_CONTENT + shift];
        // Bit 0x40 of the status byte sets GpsStatus and bit 0x04 marks external power: a status
        // of 0x44 gives GpsStatus 1 and IsPowerConnected true.
        result.GpsStatus = ((terminalStatus & 0x40) != 0) ? (byte)1 : (byte)0;
        result.GsmSignal = bytes[BlackRockConstants.OFFSET_HEARTBEAT_GSM + shift];
        bool pgSet = (0b100 & terminalStatus) > 0;
        result.IsPowerConnected = pgSet;
        // A heartbeat carries no position, so the result is always marked as an old position.
        result.IsOldPosition = true;

        result.VoltageLevel = bytes[BlackRockConstants.OFFSET_HEARTBEAT_VOLTAGE_LEVEL + shift];
    }

    public void ProcessGpsPacket(byte[] bytes, BlackRockProcessedData result)
    {
        // GPS packet: [78 78][len][22][datetime:6][gpsInfo+sat][lat:4][lon:4][speed][course:2]...[acc at 30][datamode at 31]...[sn:2][CRC:2][0D 0A]
        if (bytes.Length < 12)
        {
            return;
        }

        // Date/time at OFFSET_GPS_TIMESTAMP (6 bytes: YY MM DD HH mm SS)
        int shift = lengthShift(bytes);
        int offsetTime = BlackRockConstants.OFFSET_GPS_TIMESTAMP + shift;
        try
        {
            int year = bytes[offsetTime];
            int month = bytes[offsetTime + 1];
            int day = bytes[offsetTime + 2];
            int hour = bytes[offsetTime + 3];
            int minute = bytes[offsetTime + 4];
            int second = bytes[offsetTime + 5];
            // The six bytes are binary values, not BCD, and the year counts from 2000; a field out
            // of range, such as month 0, throws. The catch below logs it, leaves Timestamp null
            // and lets parsing go on.
            result.Timestamp = new DateTime(2000 + year, month, day, hour, minute, second, DateTimeKind.Utc);
        }
        catch (Exception ex)
        {
            _logger.Warn($"Failed to parse GPS timestamp: {ex.Message}");
        }

        // Each length check guards the highest index read next: offsetTime + 6 for the satellite
        // byte, then offsetTime + 17 for the course word.
        if (bytes.Length <= offsetTime + 7)
        {
            return;
        }

        // GPS info byte: upper bit (0x80) = GPS-positioned, lower 5 bits = satellites
        result.GpsStatus = (bytes[offsetTime + 6] & 0x80) != 0 ? (byte)1 : (byte)0;
        // The low five bits give a satellite count from 0 to 31.
        result.SatelliteCount = (byte)(bytes[offsetTime + 6] & 0x1F);

        if (bytes.Length <= offsetTime + 17)
        {
            return;
        }

        // Latitude: 4 bytes at offsetTime + 7
        result.Latitude = ConvertCoordinate(bytes[offsetTime + 7], bytes[offsetTime + 8], bytes[offsetTime + 9], bytes[offsetTime + 10]);
        // Longitude: 4 bytes at offsetTime + 11
        result.Longitude = ConvertCoordinate(bytes[offsetTime + 11], bytes[offsetTime + 12], bytes[offsetTime + 13], bytes[offsetTime + 14]);

        // Course/status word: 2 bytes big-endian at offsetTime + 16
        // 0x0400 = north, 0x0800 = west, 0x1000 set = GPS position
        byte[] bytesFor__course = new byte[2];
        Array.Copy(bytes, offsetTime + 16, bytesFor__course, 0, 2);
        // Reversing makes the big-endian word readable by BitConverter on a little-endian host.
        Array.Reverse(bytesFor__course);
        ushort cs = BitConverter.ToUInt16(bytesFor__course);

        bool isNorth = (cs & 0x0400) > 0;
        bool isWest = (cs & 0x0800) > 0;
        bool hasGpsPosition = (cs & 0x1000) != 0;

        // A clear north bit makes the latitude negative, and a set west bit makes the longitude
        // negative.
        if (!isNorth)
        {
            result.Latitude *= -1;
        }

        if (isWest)
        {
            result.Longitude *= -1;
        }

        result.HasGpsPosition = hasGpsPosition;

        result.Speed = bytes[offsetTime + 15];
        // The azimuth is the low two bits of the first course byte followed by the second byte, 0
        // to 1023. For course bytes 0x15 0x4C the word is 0x154C: GPS position and north are set,
        // west is clear, and the azimuth is 256 + 76 = 332.
        result.Azimuth = (ushort)(((bytes[offsetTime + 16] & 0b00000011) << 8) | bytes[offsetTime + 17]);
        // ACC and reporting mode sit at absolute indices 30 and 31 (31 and 32 in a 0x79 0x79
        // packet). Shorter packets leave them null.
        if (bytes.Length > BlackRockConstants.OFFSET_GPS_ACC + shift)
        {
            // Any non-zero ACC byte counts as ignition on.
            result.IsIgnitionOn = bytes[BlackRockConstants.OFFSET_GPS_ACC + shift] > 0;
        }

        if (bytes.Length > BlackRockConstants.OFFSET_GPS_DATA_REPORTING_MODE + shift)
        {
            result.DataReportingMode = bytes[BlackRockConstants.OFFSET_GPS_DATA_REPORTING_MODE + shift];
        }
    }

    /// <summary>
    /// Reads the same time, satellite, coordinate and course fields as ProcessGpsPacket, then
    /// status, voltage, GSM and alarm code from fixed indices.
    /// </summary>
    public void ProcessAlarmPacket(byte[] bytes, BlackRockProcessedData result)
    {
        // Alarm packet: [78 78][len][26][datetime:6][gpsInfo+sat][lat:4][lon:4][speed][course:2]...[status at 31][voltage][gsm][alarm]...[sn:2][CRC:2][0D 0A]
        if (bytes.Length < 12)
        {
            return;
        }

        int shift = lengthShift(bytes);
        int offsetTime = BlackRockConstants.OFFSET_GPS_TIMESTAMP + shift;
        try
        {
            int year = bytes[offsetTime];
            int month = bytes[offsetTime + 1];
            int day = bytes[offsetTime + 2];
            int hour = bytes[offsetTime + 3];
            int minute = bytes[offsetTime + 4];
            int second = bytes[offsetTime + 5];
            result.Timestamp = new DateTime(2000 + year, month, day, hour, minute, second, DateTimeKind.Utc);
        }
        catch (Exception ex)
        {
            _logger.Warn($"Failed to parse GPS timestamp: {ex.Message}");
        }

        if (bytes.Length <= offsetTime + 7)
        {
            return;
        }

        result.GpsStatus = (bytes[offsetTime + 6] & 0x80) != 0 ? (byte)1 : (byte)0;
        result.SatelliteCount = (byte)(bytes[offsetTime + 6] & 0x1F);

        if (bytes.Length <= offsetTime + 17)
        {
            return;
        }

        result.Latitude = ConvertCoordinate(bytes[offsetTime + 7], bytes[offsetTime + 8], bytes[offsetTime + 9], bytes[offsetTime + 10]);
        result.Longitude = ConvertCoordinate(bytes[offsetTime + 11], bytes[offsetTime + 12], bytes[offsetTime + 13], bytes[offsetTime + 14]);

        byte[] bytesFor__course = new byte[2];
        Array.Copy(bytes, offsetTime + 16, bytesFor__course, 0, 2);
        Array.Reverse(bytesFor__course);
        ushort cs = BitConverter.ToUInt16(bytesFor__course);

        bool isNorth = (cs & 0x0400) > 0;
        bool isWest = (cs & 0x0800) > 0;
        bool hasGpsPosition = (cs & 0x1000) != 0;

        if (!isNorth)
        {
            result.Latitude *= -1;
        }

        if (isWest)
        {
            result.Longitude *= -1;
        }

        result.HasGpsPosition = hasGpsPosition;
        result.Speed = bytes[offsetTime + 15];
        result.Azimuth = (ushort)(((bytes[offsetTime + 16] & 0b00000011) << 8) | bytes[offsetTime + 17]);

        // Index 34 plus shift is the highest byte read below, so the status and alarm fields are
        // set only when the frame reaches it.
        if (bytes.Length <= 34 + shift)
        {
            return;
        }

        // Status byte at index 31 (32 in a 0x79 0x79 packet):
        //   bit 2 = external power, bit 1 = ACC
        byte status = bytes[31 + shift];
        bool powerConnected = (0b100 & status) > 0;
        // A status of 0x06 sets both flags and 0x04 sets power only.
        bool accOn = (0b10 & status) > 0;

        result.IsPowerConnected = powerConnected;
        result.IsIgnitionOn = accOn;
        result.VoltageLevel = bytes[32 + shift];
        result.GsmSignal = bytes[33 + shift];

        // Alarm code at index 34
        setAlarm(bytes[34 + shift], result);
    }

    private void ProcessAlarmLbsPacket(byte[] bytes, BlackRockProcessedData result)
    {
        int shift = lengthShift(bytes);
        // Reads the byte at 6 + shift, so the frame must be longer than that.
        if (bytes.Length <= 6 + shift)
        {
            return;
        }

        // The length field after the header takes 2 bytes when bit 0x80 of byte 6 is set, otherwise 1
        byte lbsLengthBytes = (bytes[6 + shift] & 0x80) > 0 ? (byte)2 : (byte)1;
        byte lbsDataOffset = (byte)(6 + shift + lbsLengthBytes);
        if (bytes.Length <= lbsDataOffset + 8)
        {
            return;
        }

        setAlarm(bytes[lbsDataOffset + 8], result);
    }

    /// <summary>
    /// Only sets a flag to true, so flags for codes not listed here stay null. Left and right turns
    /// both map to cornering.
    /// </summary>
    private static void setAlarm(byte alarm, BlackRockProcessedData result)
    {
        switch (alarm)
        {
            case BlackRockConstants.ALARM_HARSH_ACC:
                result.IsHarshAcc = true;
                break;

            case BlackRockConstants.ALARM_HARSH_BRAKE:
                result.IsHarshDec = true;
                break;

            case BlackRockConstants.ALARM_HARSH_LEFT_TURN:
            case BlackRockConstants.ALARM_HARSH_RIGHT_TURN:
                result.IsHarshCornering = true;
                break;

            case BlackRockConstants.ALARM_OVERSPEED:
                result.IsOverspeed = true;
                break;

            case BlackRockConstants.ALARM_POWER_FAILURE:
                result.IsPowerCut = true;
                break;

            case BlackRockConstants.ALARM_VIBRATION:
                result.IsVibrationAlarm = true;
                break;

            case BlackRockConstants.ALARM_SOS:
                result.IsSos = true;
                break;

            case BlackRockConstants.ALARM_UNPLUG:
                result.IsUnplugged = true;
                break;

            case BlackRockConstants.ALARM_DISASSEMBLY:
                result.IsDisassembled = true;
                break;
        }
    }

    private int BcdToInt(byte b)
    {
        // Two decimal digits from the two nibbles: 0x25 gives 25.
        return (b >> 4 & 0x0F) * 10 + (b & 0x0F);
    }

    /// <summary>
    /// Writes each nibble as its decimal value, high nibble first, and then drops a single leading
    /// '0'.
    /// </summary>
    private string DecodeImei(byte[] bytes, int offset, int length)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = offset; i < offset + length; i++)
        {
            byte b = bytes[i];
            sb.Append(((b >> 4) & 0x0F).ToString());
            sb.Append((b & 0x0F).ToString());
        }
        // Remove leading zero padding
        if (sb.Length > 1 && sb[0] == '0')
        {
            return sb.ToString(1, sb.Length - 1);
        }
        return sb.ToString();
    }

    private string DecodeBcdTime(byte[] bytes, int offset, int length)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = offset; i < offset + length; i++)
        {
            // Appends both nibbles of each byte in order, so 0x24 0x01 gives "2401".
            sb.Append((bytes[i] >> 4) & 0x0F);
            sb.Append(bytes[i] & 0x0F);
        }
        return sb.ToString();
    }

    private double ConvertCoordinate(byte b1, byte b2, byte b3, byte b4)
    {
        // Big-endian 32-bit value; a raw value of 40,500,000 gives 22.5 degrees.
        int raw = (b1 << 24) | (b2 << 16) | (b3 << 8) | b4;
        return raw / 1800000.0;
    }

    public static byte[] BuildAck(byte protocol, ushort serial)
    {
        // Always a ten-byte frame with 0x78 0x78 framing and length 5. For protocol 0x01 and
        // serial 0x000A it reads 78 78 05 01 00 0A, then the CRC high and low bytes, then 0D 0A.
        byte[] result = new byte[] { 0x78, 0x78, 0x05, protocol, (byte)(serial >> 8), (byte)(serial & 0xFF), 0, 0, 0, 0 };

        // CRC is computed over bytes[2..6): length, protocol and serial, not the header "78 78" bytes
        ushort crc = CRCHelper.C32GetCRC16(result, 2, 4);
        result[6] = (byte)(crc >> 8);
        result[7] = (byte)(crc & 0xFF);
        result[8] = 0x0d;
        result[9] = 0x0a;

        return result;
    }

    /// <summary>
    /// Returns the 2-byte response serial number from a raw packet.
    /// </summary>
    public static byte[] GetMessageSequenceNumberBytes(byte[] bytes)
    {
        byte[] serialNumber = new byte[2];
        // Copies the same two bytes TryGetProtocolHeader reads as the serial; the copy throws when
        // the frame is shorter than six bytes.
        Array.Copy(bytes, bytes.Length - 6, serialNumber, 0, 2);
        return serialNumber;
    }
}
