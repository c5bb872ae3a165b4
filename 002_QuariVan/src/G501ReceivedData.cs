/*
 * Parses one received tracker frame and builds the acknowledgement frame sent back for it. The raw
 * bytes are unescaped once into Frame, and every accessor slices that buffer at fixed offsets: the
 * start byte, then a 12-byte header (message ID, big-endian body length, six-byte mobile number,
 * serial number), then the body, the checksum and the closing byte. GetAck picks the login or
 * universal reply by message ID. Each reply copies the request's mobile and serial numbers, XORs
 * header and body into a checksum, escapes them and wraps them in START_BYTE.
 */
namespace QuariVan;

public class G501ReceivedData : TMClientReceivedData
{
    public G501ReceivedData(ITMClient client, byte[] data) : base(client, data)
    {
    }

    public G501ReceivedData(TMClientReceivedData tmClientReceivedData) : base(tmClientReceivedData)
    {
    }

    /// <summary>
    /// Each reply ID is its request ID with the first byte's top bit set: 0x01 0x00 maps to 0x81
    /// 0x00, 0x0F 0x01 to 0x8F 0x01, 0x03 0x00 to 0x83 0x00, and 0x00 0x01 to 0x80 0x01.
    /// </summary>
    public static readonly byte[] MESSAGE_ID_RESPONSE_UNIVERSAL = [0x80, 0x01];
    public static readonly byte[] MESSAGE_ID_RESPONSE_LOGIN = [0x81, 0x00];
    public static readonly byte[] MESSAGE_ID_RESPONSE_TIME_SYNC = [0x8F, 0x01];
    public static readonly byte[] MESSAGE_ID_RESPONSE_TEXT_MESSAGE_DOWN = [0x83, 0x00];

    public static readonly byte[] MESSAGE_ID_SHAKE_HAND = [0x00, 0x02];
    public static readonly byte[] MESSAGE_ID_TRACKER_RESPONSE = [0x00, 0x01];

    public static readonly byte[] MESSAGE_ID_TRACKER_LOGIN = [0x01, 0x00];

    public static readonly byte[] MESSAGE_ID_AUTHENTICATION_REQUEST = [0x01, 0x02];

    public static readonly byte[] MESSAGE_ID_POSITION_MESSAGE = [0x02, 0x00];

    public static readonly byte[] MESSAGE_ID_EVENT_MESSAGE = [0x09, 0x00];

    public static readonly byte[] MESSAGE_ID_TIME_SYNC_REQUEST = [0x0F, 0x01];

    public static readonly byte[] MESSAGE_ID_TEXT_MESSAGE_UP = [0x03, 0x00];

    public const byte START_BYTE = 0x7E;
    public const byte END_BYTE = 0x7D;
    // Byte stuffing in G501
    public const byte START_BYTE_ESCAPE = 0x7D;
    public const byte START_BYTE_SEQ_ESCAPE = 0x02;

    public const byte END_BYTE_ESCAPE = 0x7D;
    public const byte END_BYTE_SEQ_ESCAPE = 0x01;

    public const byte POSITION_MESSAGE_EXTENDED_OFFSET = 28;
    public const byte POSITION_MESSAGE_OBD_OFFSET = 52;

    public const byte EXTENDED_DATA_ID_MILEAGE = 0x01;
    public const byte EXTENDED_DATA_ID_FUEL = 0x02;
    public const byte EXTENDED_DATA_ID_EXTEND_STATUS = 0x25;
    public const byte EXTENDED_DATA_ID_IO_STATUS = 0x2A;
    public const byte EXTENDED_DATA_ID_NETWORK_SIGNAL = 0x30;
    public const byte EXTENDED_DATA_ID_GNSS_SATELLITE_QUALITY = 0x31;

    public const byte EXTENDED_DATA_ID_BATTERY_VOLTAGE = 0xE3;
    public const byte EXTENDED_DATA_ID_OBD = 0xF3;

    /// <summary>
    /// OBD IDs run up to 0x116, past a byte's range, so they are shorts.
    /// </summary>
    public const short OBD_DATA_ID_SPEED = 0x02;
    public const short OBD_DATA_ID_ENGINE_SPEED = 0x03;
    public const short OBD_DATA_ID_BATTERY_VOLTAGE = 0x04;
    public const short OBD_DATA_ID_TOTAL_MILEAGE = 0x05;
    public const short OBD_DATA_ID_INSTANT_FUEL_CONSUMPTION_IDLING = 0x06;
    public const short OBD_DATA_ID_INSTANT_FUEL_CONSUMPTION_DRIVING = 0x07;
    public const short OBD_DATA_ID_ENGINE_LOAD = 0x08;
    public const short OBD_DATA_ID_COOLANT_TEMPERATURE = 0x09;
    public const short OBD_DATA_ID_MAP = 0x0B;
    public const short OBD_DATA_ID_MAT = 0x0C;
    public const short OBD_DATA_ID_INTAKE_FLOW_RATE = 0x0D;
    public const short OBD_DATA_ID_THROTTLE_POSITION = 0x0E;
    public const short OBD_DATA_ID_IGNITION_TIMING = 0x0F;
    public const short OBD_DATA_ID_VEHICLE_VIN = 0x50;
    public const short OBD_DATA_ID_FAULT_CODE = 0x51;
    public const short OBD_DATA_ID_TRIP_ID = 0x52;
    public const short OBD_DATA_ID_TRIP_MILEAGE = 0x100;
    public const short OBD_DATA_ID_TOTAL_MILEAGE_2 = 0x101;
    public const short OBD_DATA_ID_TRIP_FUEL_CONSUMPTION = 0x102;
    public const short OBD_DATA_ID_TOTAL_FUEL_CONSUMPTION = 0x103;
    public const short OBD_DATA_ID_TRIP_AVG_FUEL_CONSUMPTION = 0x104;
    public const short OBD_DATA_ID_TRIP_AVG_SPEED = 0x10C;
    public const short OBD_DATA_ID_TRIP_MAX_SPEED = 0x10D;
    public const short OBD_DATA_ID_TRIP_MAX_ENGINE_SPEED = 0x10E;
    public const short OBD_DATA_ID_TRIP_MAX_COOLANT_TEMP = 0x10F;
    public const short OBD_DATA_ID_TRIP_MAX_VOLTAGE = 0x110;
    public const short OBD_DATA_ID_TRIP_RAPID_ACC_TIMES = 0x112;
    public const short OBD_DATA_ID_TRIP_RAPID_DEC_TIMES = 0x113;
    public const short OBD_DATA_ID_TRIP_RAPID_STOP_TIMES = 0x116;

    private const int START_LENGTH = 1;
    private const int HEADER_LENGTH = 12;
    private const int CHECKSUM_LENGTH = 1;
    private const int END_LENGTH = 1;
    private const int BODY_START = START_LENGTH + HEADER_LENGTH;

    // The frame with its escape pairs undone; the start and end bytes are never escaped, so the
    // offsets below hold for header, body and checksum alike. Unescaped once, on first use.
    private byte[] _frame;
    private byte[] Frame => _frame ??= UnescapePayload(_data);

    /// <summary>
    /// A new array is built on each read, so changing it leaves Frame untouched; a frame under 13
    /// bytes makes BlockCopy throw.
    /// </summary>
    public byte[] Header
    {
        get
        {
            byte[] data = new byte[HEADER_LENGTH];
            Buffer.BlockCopy(Frame, START_LENGTH, data, 0, HEADER_LENGTH);
            return data;
        }
    }

    /// <summary>
    /// Same bytes as Header, since Frame is already unescaped.
    /// </summary>
    public byte[] UnescapedHeader
    {
        get
        {
            return Header;
        }
    }

    /// <summary>
    /// The byte just before the closing marker, for example index 18 of a 20-byte frame.
    /// </summary>
    public byte Checksum
    {
        get
        {
            byte[] frame = Frame;
            return frame[frame.Length - CHECKSUM_LENGTH - END_LENGTH];
        }
    }

    /// <summary>
    /// XORs indices 1 through Length-3: header and body, without the start byte, checksum or
    /// closing byte. A 20-byte frame gives 17 bytes. This matches how the acks checksum before
    /// escaping. Frames of three bytes or fewer throw.
    /// </summary>
    public byte ComputedChecksum
    {
        get
        {
            byte[] frame = Frame;
            int length = frame.Length - 1 - CHECKSUM_LENGTH - END_LENGTH;
            byte[] unescaped = new byte[length];
            Buffer.BlockCopy(frame, 1, unescaped, 0, length);
            return ComputeCheckSum(unescaped);
        }
    }

    public bool IsValidChecksum
    {
        get
        {
            return Checksum == ComputedChecksum;
        }
    }

    public byte[] Body
    {
        get
        {
            // The declared length counts unescaped bytes; a frame shorter than 13 + length throws.
            byte[] data = new byte[PayloadLength];
            Buffer.BlockCopy(Frame, BODY_START, data, 0, PayloadLength);
            return data;
        }
    }

    public byte[] UnescapedBody
    {
        get
        {
            return Body;
        }
    }

    public byte[] PayloadLengthData
    {
        get
        {
            byte[] lengthData = new byte[2];
            Buffer.BlockCopy(Header, 2, lengthData, 0, 2);
            return lengthData;
        }
    }

    /// <summary>
    /// Header bytes 2 and 3 are big-endian, and reversing them lets BitConverter on a little-endian
    /// host read 0x00 0x13 as 19.
    /// </summary>
    public UInt16 PayloadLength
    {
        get
        {
            byte[] lengthData = PayloadLengthData;
            Array.Reverse(lengthData);
            return BitConverter.ToUInt16(lengthData);
        }
    }

    public byte[] MobileNoData
    {
        get
        {
            byte[] data = new byte[6];
            Buffer.BlockCopy(Header, 4, data, 0, 6);
            return data;
        }
    }

    public string MobileNoStr
    {
        get
        {
            return Helper.BytesToHex(MobileNoData);
        }
    }

    /// <summary>
    /// Header bytes 10 and 11; both acks echo them in their own header and at the start of their
    /// body.
    /// </summary>
    public byte[] SerialNumberData
    {
        get
        {
            byte[] data = new byte[2];
            Buffer.BlockCopy(Header, 10, data, 0, 2);
            return data;
        }
    }

    /// <summary>
    /// Only tracker login (0x01 0x00) gets the login reply; every other ID, unknown ones included,
    /// gets the universal reply.
    /// </summary>
    public byte[] GetAck()
    {
        if (GetMessageIdStr() == Helper.BytesToHex(MESSAGE_ID_TRACKER_LOGIN))
        {
            return GetAckLogin();
        }
        else
        {
            return GetAckUniversal();
        }
    }

    /// <summary>
    /// The body is 19 bytes: the request serial, a result byte, then 16 fixed bytes copied
    /// verbatim. So the length field is 0x00 0x13.
    /// </summary>
    public byte[] GetAckLogin()
    {
        List<byte> responseBody = new List<byte>();
        responseBody.AddRange(SerialNumberData);
        responseBody.Add(0x00); // Success
        responseBody.AddRange([84, 82, 50, 48, 49, 55, 49, 48, 49, 56, 48, 57, 48, 48, 49, 55]); // Unknown at bytes 4 - 19

        List<byte> merging = new List<byte>();

        byte[] responseMessageId = GetResponseMessageId();
        merging.AddRange(responseMessageId);
        var length = (Int16)responseBody.Count();
        // Stored big-endian: GetBytes gives little-endian bytes on a little-endian host, and
        // Reverse swaps them.
        merging.AddRange(BitConverter.GetBytes(length).Reverse());
        merging.AddRange(MobileNoData);
        merging.AddRange(SerialNumberData);

        List<byte> output = new List<byte>();

        output.AddRange(merging);
        output.AddRange(responseBody);
        // The checksum covers the unescaped header and body and is escaped with them. So a
        // checksum of 0x7E or 0x7D also becomes a pair.
        Byte checksum = ComputeCheckSum(output.ToArray());
        List<byte> checksummingOutput = new List<byte>();
        checksummingOutput.AddRange(output);
        checksummingOutput.Add(checksum);
        byte[] escapedOutput = EscapePayload(checksummingOutput.ToArray());
        List<byte> output2 = new List<byte>() { START_BYTE };
        output2.AddRange(escapedOutput);
        output2.Add(START_BYTE);
        return output2.ToArray();
    }

    /// <summary>
    /// The body is five bytes: the serial, two zero bytes and a success byte, giving length 0x00
    /// 0x05. The ID still comes from GetResponseMessageId, so a time-sync or text-up request gets
    /// 0x8F 0x01 or 0x83 0x00 here.
    /// </summary>
    public byte[] GetAckUniversal()
    {
        List<byte> responseBody = new List<byte>();
        responseBody.AddRange(SerialNumberData);
        responseBody.AddRange([0x00, 0x00]); // "Message ID" passive uploading
        responseBody.Add(0x00); // Success

        List<byte> merging = new List<byte>();

        byte[] responseMessageId = GetResponseMessageId();
        merging.AddRange(responseMessageId);
        var length = (Int16)responseBody.Count();
        merging.AddRange(BitConverter.GetBytes(length).Reverse());
        merging.AddRange(MobileNoData);
        merging.AddRange(SerialNumberData);

        List<byte> output = new List<byte>();

        output.AddRange(merging);
        output.AddRange(responseBody);
        Byte checksum = ComputeCheckSum(output.ToArray());
        List<byte> checksummingOutput = new List<byte>();
        checksummingOutput.AddRange(output);
        checksummingOutput.Add(checksum);
        byte[] escapedOutput = EscapePayload(checksummingOutput.ToArray());
        List<byte> output2 = new List<byte>() { START_BYTE };
        output2.AddRange(escapedOutput);
        output2.Add(START_BYTE);
        return output2.ToArray();
    }

    /// <summary>
    /// Returns a new array, which lets GetComputedMessageId set a bit without altering the frame.
    /// </summary>
    public byte[] GetMessageId()
    {
        var headerData = Header;
        return new byte[] { headerData[0], headerData[1] };
    }

    public string GetMessageIdStr()
    {
        return Helper.BytesToHex(GetMessageId());
    }

    /// <summary>
    /// Compares hex strings of the IDs; an unmatched ID falls back to the universal reply ID.
    /// </summary>
    public byte[] GetResponseMessageId()
    {
        string messageIdStr = GetMessageIdStr();
        if (messageIdStr == Helper.BytesToHex(MESSAGE_ID_TRACKER_LOGIN))
        {
            return MESSAGE_ID_RESPONSE_LOGIN;
        }
        else if (messageIdStr == Helper.BytesToHex(MESSAGE_ID_TIME_SYNC_REQUEST))
        {
            return MESSAGE_ID_RESPONSE_TIME_SYNC;
        }
        else if (messageIdStr == Helper.BytesToHex(MESSAGE_ID_TEXT_MESSAGE_UP))
        {
            return MESSAGE_ID_RESPONSE_TEXT_MESSAGE_DOWN;
        }

        return MESSAGE_ID_RESPONSE_UNIVERSAL;
    }

    /// <summary>
    /// For example, 0x0F 0x01 becomes 0x8F 0x01. A first byte already at or above 0x80 stays
    /// unchanged.
    /// </summary>
    public byte[] GetComputedMessageId()
    {
        byte[] messageId = GetMessageId();
        // Set 'Message ID' high bit
        messageId[0] |= (0x1 << 7);
        return messageId;
    }

    /// <summary>
    /// Each 0x7E becomes 0x7D 0x02 and each 0x7D becomes 0x7D 0x01. For example, 0x30 0x7E 0x7D
    /// becomes 0x30 0x7D 0x02 0x7D 0x01.
    /// </summary>
    public static byte[] EscapePayload(byte[] data)
    {
        List<byte> escaped = new List<byte>();
        for (int i = 0; i < data.Length; i++)
        {
            if (data[i] == START_BYTE)
            {
                escaped.Add(START_BYTE_ESCAPE);
                escaped.Add(START_BYTE_SEQ_ESCAPE);
            }
            else if (data[i] == END_BYTE)
            {
                escaped.Add(END_BYTE_ESCAPE);
                escaped.Add(END_BYTE_SEQ_ESCAPE);
            }
            else
            {
                escaped.Add(data[i]);
            }
        }
        return escaped.ToArray();
    }

    /// <summary>
    /// The loop stops one byte short so data[i + 1] stays in range, and a decoded pair skips its
    /// second byte with an extra i++. A 0x7D before any other byte passes through as it is. Empty
    /// input gives an empty array.
    /// </summary>
    public static byte[] UnescapePayload(byte[] data)
    {
        List<byte> unescaped = new List<byte>();
        int i = 0;
        for (; i < data.Length - 1; i++)
        {
            if (data[i] == START_BYTE_ESCAPE && data[i + 1] == START_BYTE_SEQ_ESCAPE)
            {
                unescaped.Add(START_BYTE);
                i++;
            }
            else if (data[i] == END_BYTE_ESCAPE && data[i + 1] == END_BYTE_SEQ_ESCAPE)
            {
                unescaped.Add(END_BYTE);
                i++;
            }
            else
            {
                unescaped.Add(data[i]);
            }
        }
        // The last byte, unless the final pair was decoded and took it already.
        if (i == data.Length - 1)
        {
            // For 0x41 0x7D 0x01, the pair leaves i at 3, past Length - 1 = 2, so nothing is
            // added. For 0x7D 0x02 0x41, i ends at 2 and 0x41 is added.
            unescaped.Add(data[i]);
        }
        return unescaped.ToArray();
    }

    /// <summary>
    /// XORs every byte into the first, so 0x01 0x00 0x00 0x13 gives 0x12. Input needs at least one
    /// byte, since data[0] is read without a check.
    /// </summary>
    public static byte ComputeCheckSum(byte[] data)
    {
        byte checksum = data[0];
        for (int i = 1; i < data.Length; i++)
        {
            checksum ^= data[i];
        }
        return checksum;
    }
}
