/*
 * Decodes two payload layouts, version numbers and a position report, onto the destination's
 * dynamic content object, setting Type to MSG_ID_255 in both.
 */
using System;

namespace QuariVan;

public partial class TramigoM2Mv1Processor : TramigoProcessor
{
    private static void processMsgId7(byte[] bytes, TramigoProcessedData dest)
    {
        // See spec https://tramigo.atlassian.net/wiki/spaces/PUB/pages/427753494/M2M+Protocol+Devices+with+RS-485+or+USB+-+Version+4
        dynamic data = dest.ContentObject;

        data.Type = MSG_ID_255;
        // Three consecutive unsigned 16-bit values at offsets 0, 2 and 4; fewer than six bytes
        // makes BitConverter throw.
        data.majorVersion = BitConverter.ToUInt16(bytes, 0);
        data.minorVersion = BitConverter.ToUInt16(bytes, 2);
        data.buildVersion = BitConverter.ToUInt16(bytes, 4);
    }

    private static void processMsgId11(byte[] bytes, TramigoProcessedData dest)
    {
        // See spec https://tramigo.atlassian.net/wiki/spaces/PUB/pages/209649501/M2M+Protocol+Devices+with+RS-485+or+USB
        dynamic data = dest.ContentObject;

        data.Type = MSG_ID_255;
        // Scales the raw signed integer by 1e-7 and rounds to six places, e.g. 123456789 becomes
        // 12.345679.
        data.latitude = Math.Round(BitConverter.ToInt32(bytes, 0) * 0.0000001, 6);
        data.longitude = Math.Round(BitConverter.ToInt32(bytes, 4) * 0.0000001, 6);
        data.altitude = BitConverter.ToUInt16(bytes, 8);
        data.speed = BitConverter.ToUInt16(bytes, PAYLOAD_CRC_OFFSET);
        // Raw speed times 0.1 times 3600, e.g. raw 25 gives 9000.
        data.speedMetersPerHours = Math.Round(data.speed * 0.1 * 3600, 2);
        data.direction = BitConverter.ToUInt16(bytes, SENDER_ID_OFFSET);
        data.alarm_type = BitConverter.ToUInt16(bytes, MSG_ID_14);
        // Reads offset 16, so bytes needs at least 18 entries.
        data.input_id = BitConverter.ToUInt16(bytes, 16);
    }
}
