/*
 * Decodes a one-wire data message into a dynamic content object. The 4-byte words at offsets 2, 6
 * and 10 go to the shared timestamp, latitude and longitude parsers, and their low bits also carry
 * the event code, the driver-ID flag and a 6-bit data definition. The bytes from offset 14 are
 * then split into up to five entries. Each entry is an 8-byte ROM ID, optionally followed by a 2-
 * or 4-byte value, and the result is stored on the destination.
 */
using System;
using System.Collections.Generic;

namespace QuariVan
{
    /// <summary>
    /// Class to parse ZentaTro data messages
    /// </summary>
    public partial class FCTTMProcessor : TMProcessor
    {
        #region Private Methods

        /// <summary>
        /// Process TLL_1_WIRE (0x80) data message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="dest"></param>
        private void processOwMessage(byte[] message, FCTProcessedData dest)
        {
            dynamic content = new System.Dynamic.ExpandoObject();
            byte messageType = getType(message, 0);
            content.Type = messageType;

            byte messageLength = message[1];
            content.Length = messageLength;

            byte[] eventType = new byte[4];
            System.Buffer.BlockCopy(message, 2, eventType, 0, 4);
            parseTimestamp(eventType, content);
            // Event is bits 2–4 of the word also given to parseTimestamp; a word whose low bits
            // are 10100 yields 5.
            content.Event = (byte)((BitConverter.ToUInt32(eventType) >> 2) & 7);

            // Remove unnecessary fields
            IDictionary<string, Object> assoc = content as IDictionary<string, Object>;
            // Drops these keys from the content so they are not emitted; removing a key that is
            // absent does nothing.
            assoc.Remove("SpeedLsb");
            assoc.Remove("HeadingLsb");

            byte[] locationStatus = new byte[4];
            System.Buffer.BlockCopy(message, 6, locationStatus, 0, 4);
            parseLatitude(locationStatus, content);

            bool driverIdPresent = (BitConverter.ToUInt32(locationStatus) & 1) != 0;
            content.DriverIdPresent = driverIdPresent;

            byte[] owData = new byte[4];
            System.Buffer.BlockCopy(message, 10, owData, 0, 4);
            parseLongitude(owData, content);
            // Bits 0–4 flag which of the five entries carry a value and bit 5 selects the value
            // width; 0b100011 means entries 0 and 1 each have a 4-byte value.
            byte length = (byte)(BitConverter.ToUInt32(owData) & 0b111111);
            bool owValueIs4Bytes = ((length & 0b00100000) > 0);
            content.OwDataDefinition = length;
            content.OwValueIs4Bytes = owValueIs4Bytes;

            // The declared length counts the 12 header bytes after the length byte. The payload is
            // capped by the bytes actually received and floored at zero, so a truncated message
            // cannot overrun; for example, length 30 with a 40-byte array gives min(18, 26) = 18.
            int owDataSize = Math.Max(0, Math.Min(messageLength - 12, message.Length - 14));

            byte[] owDataArray = new byte[owDataSize];
            System.Buffer.BlockCopy(message, 14, owDataArray, 0, owDataSize);

            content.OwData = Helper.BytesToHex(owDataArray);

            int entryOwDataLength;
            if (owValueIs4Bytes)
            {
                entryOwDataLength = 4;
            }
            else
            {
                entryOwDataLength = 2;
            }

            int offset = 0;
            int realEntryCount = 0;
            List<object> entries = new List<Object>();

            // An entry needs a full 8-byte ROM ID, and only five entries have flag bits.
            while (offset + 8 <= owDataSize && realEntryCount < 5)
            {
                bool hasData = (length & (0b00000001 << realEntryCount)) > 0;

                byte[] oneWireData = new byte[8];
                System.Buffer.BlockCopy(owDataArray, offset, oneWireData, 0, 8);
                offset = offset + 8;

                byte[] entryOwData = null;
                if (hasData)
                {
                    // If a flagged value is cut off by the end of the payload, parsing stops and
                    // the ROM ID just read is not added.
                    if (offset + entryOwDataLength > owDataSize)
                    {
                        break;
                    }

                    entryOwData = new byte[entryOwDataLength];
                    System.Buffer.BlockCopy(owDataArray, offset, entryOwData, 0, entryOwDataLength);
                    offset = offset + entryOwDataLength;
                }

                dynamic entry = new System.Dynamic.ExpandoObject();
                entry.OwRomId = Helper.BytesToHex(oneWireData);
                entry.OwRomIdType = oneWireData[0];

                if (entryOwData != null)
                {
                    entry.OwValue = Helper.BytesToHex(entryOwData);
                    // A ROM type of 40 with a value also gets its first two bytes exposed as a
                    // signed 16-bit Temperature.
                    if (oneWireData[0] == 40 && entryOwData.Length >= 2)
                    {
                        entry.Temperature = BitConverter.ToInt16(entryOwData, 0);
                    }
                }

                entries.Add(entry);
                realEntryCount++;
            }

            // The count reflects only complete entries, so it can be lower than the number of flag
            // bits set.
            content.OwEntries = entries.ToArray();
            content.OwEntryCount = entries.Count;

            dest.ContentObject = content;
        }
        #endregion
    }

}
