using System;
using System.Dynamic;
using System.Text.Json;

namespace QuariVan
{
    public partial class FCTTMProcessor : TMProcessor
    {
        // Processes the log message and adds it to the destination object.
        private void processLogMessage(byte[] message, FCTProcessedData dest)
        {
            // Type (1) + timestamp (4) + latitude (4) + longitude (4) + log data (4)
            if (message == null || message.Length < 17)
            {
                // Messages that are too short leave dest unchanged rather than throwing in
                // BlockCopy.
                return;
            }

            dynamic content = new ExpandoObject();
            content.Type = getType(message, 0);
            var i = 1;

            byte[] unixTimestampBytes = new byte[4];
            Buffer.BlockCopy(message, i, unixTimestampBytes, 0, 4);
            parseTimestamp(unixTimestampBytes, content);
            i += 4;

            // The log class and fix state are packed into the same four bytes as the timestamp,
            // read in host byte order. For example, a low byte of 0x1E gives log class (0x1E >> 2)
            // & 7 = 7 and fix state 0x1E & 3 = 2.
            uint v = BitConverter.ToUInt32(unixTimestampBytes);
            // v = 32bit struct with values:
            // v[4:2]: Log Class Type:
            byte logClass = (byte)((v >> 0x02) & 0x07);
            content.LogClass = logClass;
            //     0: Power up 
            //     1: State change
            //     2: AT-Command
            //     3: Remote escape command
            //     4: Other

            // v[1:0]: GPS fix state flag:
            byte gpsFixStateFlag = (byte)(v & 0x03);
            content.GpsFixStateFlag = gpsFixStateFlag;
            //     0: Invalid Fix
            //     1: 2D fix
            //     2: 3D fix
            //     3: DGPS fix

            // Latitude: 
            byte[] latitudeBytes = new byte[4];
            Buffer.BlockCopy(message, i, latitudeBytes, 0, 4);
            parseLatitude(latitudeBytes, content);
            i += 4;

            // HDOP:  
            var hdop = (byte)(BitConverter.ToUInt32(latitudeBytes) & 0x7F);
            content.Event = hdop;

            // Longitude: 
            byte[] longitudeBytes = new byte[4];
            Buffer.BlockCopy(message, i, longitudeBytes, 0, 4);
            parseLongitude(longitudeBytes, content);
            i += 4;

            // Next 4 bytes are log data, log unique to device/product add as string
            byte[] bytes = new byte[4];
            Buffer.BlockCopy(message, i, bytes, 0, 4);
            // Log data is kept as hex because its layout depends on the device.
            string logData = Helper.BytesToHex(bytes);
            content.LogData = logData;

            dest.ContentObject = content;
        }

        // Processes extended message and adds extended data to the destination object.
        private void processExtendedMessage(byte[] message, FCTProcessedData dest)
        {
            if (message == null || message.Length < 2)
            {
                return;
            }

            var length = message[1];
            // The declared length must fit after the two header bytes. For example, a 10-byte
            // message allows a length of at most 8. A larger value leaves dest untouched.
            if (length > message.Length - 2)
            {
                return;
            }

            dynamic content = new ExpandoObject();
            content.Type = getType(message, 0);

            content.Length = length;

            // A length of 0 yields an empty ExtendedData string, and the later tracking check
            // returns false.
            byte[] bytes = new byte[length];
            Buffer.BlockCopy(message, 2, bytes, 0, length);
            string extendedData = Helper.BytesToHex(bytes);
            content.ExtendedData = extendedData;

            dest.ContentObject = content;

            // The extended content is stored first, so a decoded wrapped tracking message
            // overwrites it. Otherwise the hex form remains.
            checkIsExtendedDataFwOta(message, dest, bytes);
            checkIsExtendedDataTracking(bytes, dest);
        }


        private bool checkIsExtendedDataTracking(byte[] extendedDataBytes, FCTProcessedData dest)
        {
            // m is 1 bytes contains trackingmessage Type or "Preset" Id
            if (extendedDataBytes.Length < 2)
            {
                return false;
            }
            // Check preset trackingID
            // Preset 1 is tracking configuration
            if (extendedDataBytes[0] != (Byte)1)
            {
                return false;
            }
            // Drop the preset byte so that the sub-message starts with its own type byte at index
            // 0, as each processor expects.
            byte[] subMesgBytes = new byte[extendedDataBytes.Length - 1];
            Buffer.BlockCopy(extendedDataBytes, 1, subMesgBytes, 0, subMesgBytes.Length);
            var subMessageType = getType(subMesgBytes, 0);
            // Now parse data of submessage type of extended data tracking message
            // Location message
            if (subMessageType == 2)
            {
                processLocationMessage(subMesgBytes, dest);
            }
            // IO
            else if (subMessageType == 4)
            {
                processIoMessage(subMesgBytes, dest);
            }
            // Status
            else if (subMessageType == 3)
            {
                processStatusMessage(subMesgBytes, dest);
            }
            // G-sensor
            else if (subMessageType == 5)
            {
                processGsensorMessage(subMesgBytes, dest);
            }
            // Log
            else if (subMessageType == 6)
            {
                processLogMessage(subMesgBytes, dest);
            }
            // Harsh drive
            else if (subMessageType == 8)
            {
                processHarshDriveMessage(subMesgBytes, dest);
            }
            // One-wire
            else if (subMessageType == 9)
            {
                processOwMessage(subMesgBytes, dest);
            }
            // Analog input
            else if (subMessageType == 10)
            {
                processAnalogInputMessage(subMesgBytes, dest);
            }
            // Accessory
            else if (subMessageType == 11)
            {
                processAccessoryMessage(subMesgBytes, dest);
            }
            else
            {
                return false;
            }
            // This is reached only for a recognised sub-type, so the flag is set on whatever
            // content object the sub-processor left in dest.
            dest.ContentObject.IsExtendedWrapped = true;
            return true;
        }
    }
}
