/*
 * Decodes a binary accessory telemetry message into a dynamic ExpandoObject and stores it as the
 * destination's content object. Header fields come from the shared timestamp, latitude and
 * longitude parsers, and spare bits in those same words carry the accessory number, type, RSSI and
 * payload length. The payload bytes follow at a fixed offset. When the type bit is 0, they are
 * decoded further according to the mapped accessory number.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NodaTime;
using System.Dynamic;
using NLog;
using System.Buffers.Binary;

namespace QuariVan
{   
    public partial class FCTTMProcessor : TMProcessor
    {
        /// <summary>
        /// Expects type at byte 0, timestamp at 1-4, latitude at 5-8, longitude at 9-12, time delta
        /// at 13-14 and the payload from 15. The message must hold at least 15 plus the payload
        /// length bytes, or the copies and indexing throw.
        /// </summary>
        private void processAccessoryMessage(byte[] message, FCTProcessedData dest)
        {
            dynamic result = new System.Dynamic.ExpandoObject();

            byte type = this.getType(message, 0);
            result.Type = type;

            byte[] timestampBytes = new byte[4];
            System.Buffer.BlockCopy(message, 1, timestampBytes, 0, 4);

            this.parseTimestamp(timestampBytes, result);

            // BitConverter reads the word in machine byte order, so the bit positions below assume
            // that layout.
            uint raw = BitConverter.ToUInt32(timestampBytes);

            // Bits 2-5 give the number. For example, raw 0x04 gives (4 >> 2) & 0xf = 1, which maps
            // to 2.
            byte accessoryNumber = (byte)((raw >> 2) & 0xf);
            result.AccessoryNumRaw = accessoryNumber;

            result.AccessoryNumber = this.mapTfpAccessoryNumToBleAccessory(accessoryNumber);

            result.AccessoryTimestamp = raw;

            IDictionary<string, Object> accessoryProperties = (IDictionary<string, Object>)result;
            // These keys are dropped if the shared parsers set them, because their bits hold
            // accessory fields here.
            accessoryProperties.Remove("SpeedLsb");
            accessoryProperties.Remove("HeadingLsb");

            byte[] latitudeBytes = new byte[4];
            System.Buffer.BlockCopy(message, 5, latitudeBytes, 0, 4);
            this.parseLatitude(latitudeBytes, result);

            uint latitudeRaw = BitConverter.ToUInt32(latitudeBytes);
            byte accessoryType = (byte)((latitudeRaw >> 6) & 0x1);
            result.AccessoryType = accessoryType;

            byte accessoryRssi = (byte)(latitudeRaw & 0x3f);
            // The six low bits hold an offset from -30 dBm. For example, 20 gives -50, and the
            // range is -30 to -93.
            result.AccessoryRssi = -(accessoryRssi + 30);

            byte[] longitudeBytes = new byte[4];
            System.Buffer.BlockCopy(message, 9, longitudeBytes, 0, 4);
            this.parseLongitude(longitudeBytes, result);

            uint longitudeRaw = BitConverter.ToUInt32(longitudeBytes);
            // Six bits limit the payload to 0-63 bytes.
            byte dataLength = (byte)(longitudeRaw & 0x3f);
            result.DataLength = dataLength;

            byte[] timeDelta = new byte[2] { message[13], message[14] };
            result.TimeDelta = BitConverter.ToUInt16(timeDelta, 0);
            byte[] data = new byte[dataLength];

            if (dataLength > 0)
            {
                System.Buffer.BlockCopy(message, 15, data, 0, dataLength);
            }

            result.AccessoryData = Helper.BytesToHex(data);

            // Only type 0 payloads are decoded. Unknown numbers mapped to 0 keep just the hex
            // data.
            if (accessoryType == 0)
            {
                switch ((int)result.AccessoryNumber)
                {
                    case 1:
                        this.decodeBleFlsAccessoryData(data, result);
                        break;
                    case 2:
                        this.decodeBleEnvSensorAccessoryData(data, result);
                        break;
                    case 3:             // BLE Pelvotra Tracker
                        this.decodeBlePelvotraTrackerAccessoryData(data, result);
                        break;
                }
            }

            dest.ContentObject = result;
        }

        /// <summary>
        /// Raw numbers 0-2 map to 1-3, and every other value maps to 0.
        /// </summary>
        private int mapTfpAccessoryNumToBleAccessory(byte tfpAccessoryNum)
        {
            switch (tfpAccessoryNum)
            {
                case 0x00:
                    return 1; // FuelSense Transmitter
                case 0x01:
                    return 2; // Environmental Sensor
                case 0x02:
                    return 3; // Pelvotra Tracker BLE
                default:
                    return 0; // Unknown accessory type device
            }
        }

        private void decodeBleFlsAccessoryData(byte[] data, dynamic c)
        {
            // Shorter payloads add no decoded fields.
            if (data.Length < 9) return;

            byte[] deviceIdBytes = new byte[6];
            Buffer.BlockCopy(data, 0, deviceIdBytes, 0, 6);
            c.AccessoryIdHex = Helper.BytesToHex(deviceIdBytes);

            // Battery voltage
            byte batteryFlowVoltage = (byte)(data[6] & 0x0f);
            // The low nibble is offset by 33, giving values from 33 to 48.
            c.AccessoryBattery = (byte)(batteryFlowVoltage + 33);

            // Analog data
            byte[] analogData = new byte[] { data[7], data[8] };
            c.AnalogData = BitConverter.ToUInt16(analogData, 0);
        }
    }
}
