/*
 * Turns an analog-input message into a dynamic object on the destination. The type byte comes
 * first. Three 4-byte words at offsets 1, 5 and 9 go to the shared timestamp, latitude and
 * longitude parsers, and bits from those same words are packed into one AnalogData value. The
 * message needs at least 13 bytes.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Net.Sockets;
using Newtonsoft.Json.Converters;
using StackExchange.Redis;
using System.Net.NetworkInformation;

namespace QuariVan
{
    public partial class FCTTMProcessor : TMProcessor
    {
    

        private void processAnalogInputMessage(byte[] message, FCTProcessedData dest)
        {
            // An ExpandoObject lets fields be added by name and later removed through its
            // dictionary view.
            dynamic data = new ExpandoObject();

            byte type = getType(message, 0);
            data.Type = type;

            byte[] timestamp = new byte[4];
            Buffer.BlockCopy(message, 1, timestamp, 0, 4);
            parseTimestamp(timestamp, data);

            uint batteryVoltageUint = BitConverter.ToUInt32(timestamp);
            // The flag is bit 5 and the integer part is bits 2-4 (0-7), both from the word at
            // offset 1.
            bool batteryVoltageInvalid = (((batteryVoltageUint >> 5) & 0x01) != 0);
            uint batteryVoltageIntegerPart = ((batteryVoltageUint >> 2) & 0x07);
            data.IsVoltageInvalid = batteryVoltageInvalid;
            var data_dict = (IDictionary<string, object>)data;
            // Removing a key that is absent just returns false, so these calls never throw.
            data_dict.Remove("SpeedLsb");
            data_dict.Remove("HeadingLsb");

            byte[] batteryVoltageTemperature = new byte[4];
            Buffer.BlockCopy(message, 5, batteryVoltageTemperature, 0, 4);
            parseLatitude(batteryVoltageTemperature, data);
            uint batteryTemperatureUint = BitConverter.ToUInt32(batteryVoltageTemperature) & 0x7F;


            byte[] batteryCurrentTemperature = new byte[4];
            Buffer.BlockCopy(message, 9, batteryCurrentTemperature, 0, 4);
            parseLongitude(batteryCurrentTemperature, data);
            uint batteryTemperatureFractional = BitConverter.ToUInt32(batteryCurrentTemperature) & 0x1F;

            // The three parts occupy bits 12-14, 5-11 and 0-4. For example, 5, 3 and 1 give 20480
            // + 96 + 1 = 20577.
            uint analogData = batteryVoltageIntegerPart << 12 | batteryTemperatureUint << 5 | batteryTemperatureFractional;
            data.AnalogData = analogData;
            dest.ContentObject = (object)data;
        }

    }
}
