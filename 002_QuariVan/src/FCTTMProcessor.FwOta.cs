/*
 * Decodes three kinds of FCT extended-data payload and stores the fields on dest.ContentObject.
 * checkIsExtendedDataFwOta checks a five-byte firmware-update record and fills fields on the
 * existing content object; it returns false, writing nothing, when the record does not match.
 * processConsoleMessage and processHarshDriveMessage each build a new ExpandoObject and replace
 * dest.ContentObject with it.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace QuariVan
{
    public partial class FCTTMProcessor : TMProcessor
    {
        private bool checkIsExtendedDataFwOta(byte[] message, FCTProcessedData dest,
            byte[] extendedMessage)
        {
            // Anything other than exactly five bytes, or a nonzero first byte, is rejected before
            // dest is modified.
            if (extendedMessage.Length != 5)
            {
                return false;
            }

            byte devType = extendedMessage[0];
            if (devType != 0)
            {
                return false;
            }

            // Bits 1-0 hold the message type and bits 7-2 the hardware type; for example 0x06
            // gives msgType 2 and hwType 1.
            byte firstByte = extendedMessage[1];

            byte msgType = (byte)(firstByte & 0b11);
            byte hwType = (byte)((firstByte >> 2) & 0b111111);

            string hwTypeStr;
            if (hwType == 0)
            {
                hwTypeStr = "FCT 2G Tramigo FW device";
            }
            else
            {
                hwTypeStr = null;
            }

            string msgTypeStr;
            switch (msgType)
            {
                case 0:
                    msgTypeStr = "Request to begin downloading firmware";
                    break;
                case 1:
                    msgTypeStr = "Download of firmware finished with success";
                    break;
                case 2:
                    msgTypeStr = "Firmware upgrade was attempted";
                    break;
                default:
                    msgTypeStr = null;
                    break;
            }

            dest.ContentObject.IsFwOta = true;
            dest.ContentObject.ExtType = devType;
            dest.ContentObject.MsgType = msgType;
            dest.ContentObject.MsgTypeStr = msgTypeStr;
            dest.ContentObject.HwType = hwType;
            dest.ContentObject.HwTypeStr = hwTypeStr;

            // BitConverter uses the host byte order, little-endian on typical machines, so byte 2
            // is the low byte. For bytes 0x05, 0x43 the value is 0x4305: minor 5, middle 0x43 &
            // 0x1F = 3, major 0x4305 >> 13 = 2.
            UInt16 swVersion = BitConverter.ToUInt16(
                new byte[] { extendedMessage[2], extendedMessage[3] }, 0);

            byte minorVersion = (byte)(swVersion & 0xFF);
            byte middleVersion = (byte)((swVersion >> 8) & 0b11111);
            byte majorVersion = (byte)((swVersion >> 13) & 0b111);
            dest.ContentObject.MinorVersion = minorVersion;
            dest.ContentObject.MiddleVersion = middleVersion;
            dest.ContentObject.MajorVersion = majorVersion;

            byte result = extendedMessage[4];
            // Byte 4 is stored only for upgrade-attempt reports; for other message types it is
            // read but ignored.
            if (msgType == 2)
            {
                string resultStr = fwResultToStr(result);

                dest.ContentObject.Result = result;
                dest.ContentObject.ResultStr = resultStr;
            }

            return true;
        }

        /// <summary>
        /// Codes above 10 map to null, so ResultStr can be null while Result holds the raw code.
        /// </summary>
        private string fwResultToStr(byte result)
        {
            switch (result)
            {
                case 0: return "FW upgrade succeeded";
                case 1: return "Error, FW version mismatch between FW data files";
                case 2: return "Error, total number of data files mismatch";
                case 3: return "Error, current data file number mismatch";
                case 4: return "Error, FW length mismatch between FW data files";
                case 5: return "Error, FW MAC mismatch between FW data files";
                case 6: return "Error, bad FW data file CRC";
                case 7: return "Error, bad FW data file MAC";
                case 8: return "Error, FW integrity data file begin offset mismatch";
                case 9: return "Error, FW write data file begin offset mismatch";
                case 10: return "Error, Full FW footer read offset mismatch";
                default: return null;
            }
        }


        void processConsoleMessage(byte[] message, FCTProcessedData dest)
        {
            dynamic result = new System.Dynamic.ExpandoObject();

            byte type = getType(message, 0);
            result.Type = type;

            // The message needs at least two bytes. The declared length is capped at the bytes
            // actually present: a 5-byte message declaring 10 yields 3 bytes.
            byte len = message[1];
            result.Length = len;

            int available = Math.Max(0, message.Length - 2);
            int copyLen = Math.Min((int)len, available);

            byte[] extendedDataRaw = new byte[copyLen];
            Buffer.BlockCopy(message, 2, extendedDataRaw, 0, copyLen);

            string extendedDataHex = Helper.BytesToHex(extendedDataRaw);
            result.ExtendedData = extendedDataHex;

            // Leading and trailing whitespace is trimmed from the text form only; the hex form
            // keeps every byte.
            string stringData = Helper.BytesToAscii(extendedDataRaw).Trim();
            result.StringData = stringData;

            dest.ContentObject = result;
        }

        void processHarshDriveMessage(byte[] message, FCTProcessedData dest)
        {
            dynamic result = new System.Dynamic.ExpandoObject();

            byte extType = getType(message, 0);
            result.Type = extType;

            byte[] swapBuf = new byte[4];
            // The message must hold at least 13 bytes (type, four timestamp bytes, latitude,
            // longitude), or a BlockCopy throws.
            Buffer.BlockCopy(message, 1, swapBuf, 0, 4);
            parseTimestamp(swapBuf, result);

            // This reads swapBuf after parseTimestamp has used it; the event and flag come from
            // its low six bits.
            UInt32 integrityField = BitConverter.ToUInt32(swapBuf);

            // bits 5-2  - event
            // bits 1-0 -  flag
            byte evt = (byte)((integrityField >> 2) & 0b1111);
            byte flag = (byte)((integrityField >> 0) & 0b0011);
            result.Event = evt;

            result.Flag = flag;

            // The ExpandoObject is viewed as a dictionary so these keys can be dropped; Remove
            // returns false without error when a key is absent.
            IDictionary<string, object> dict = result;
            dict.Remove("SpeedLsb");
            dict.Remove("HeadingLsb");
            
            byte[] latitudeSwap = new byte[4];
            Buffer.BlockCopy(message, 5, latitudeSwap, 0, 4);
            parseLatitude(latitudeSwap, result);

            byte[] longitudeSwap = new byte[4];
            Buffer.BlockCopy(message, 9, longitudeSwap, 0, 4);
            parseLongitude(longitudeSwap, result);

            dest.ContentObject = result;
        }
    }
}
