/*
 * Decodes one framed KD031 CAN bus message from raw bytes into dynamic fields on the ContentObject
 * of a TramigoProcessedData, and returns that same object. ProcessData stamps fixed type fields
 * and checks the 0x7E frame markers. It then reads the 8-byte header and dispatches on the message
 * ID to the heartbeat, transparent-passthrough or vehicle-compatibility handler. Each handler
 * walks fields of the form 2-byte big-endian ID, 1-byte length and value from a fixed start
 * offset, appending one ExpandoObject per field to lists kept on ContentObject. Those lists are
 * reused when already present, so decoding twice into the same object appends to them.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace QuariVan
{
    public class CanbusKD031Processor
    {
        /// <summary>
        /// Instance entry point that delegates to the static ProcessData; the object passed in is
        /// filled in place and returned.
        /// </summary>
        public ProcessedData Process(byte[] data, TramigoProcessedData processed)
        {
            return ProcessData(data, processed);
        }

        public static TramigoProcessedData ProcessData(byte[] data, TramigoProcessedData processed)
        {
            byte[] bytes = data;
            int length = bytes.Length;

            // An existing ContentObject is kept, so fields already on it survive unless
            // overwritten below.
            if (processed.ContentObject == null)
            {
                processed.ContentObject = new ExpandoObject();
            }

            // These identity fields are set before the frame check, so a rejected frame still
            // returns with them but without any header fields.
            processed.ContentObject.Type = 79;
            processed.ContentObject.ClassID = 1;
            processed.ContentObject.ClassName = "KD031";

            // Eleven is the smallest frame: start flag, 8 header bytes (indices 1 to 8), checksum
            // and end flag. For length 11, the markers are at 0 and 10 and the checksum is at 9,
            // so the header reads below cannot go out of range.
            bool complete = (length >= 11) && (bytes[0] == 0x7E) && (bytes[length - 1] == 0x7E);
            if (!complete)
            {
                return processed;
            }

            // Must run before processMessage, which dispatches on the MsgID written here.
            processMessageHeader(bytes, processed);

            processMessage(bytes, processed);

            // The checksum is the byte just before the closing 0x7E and is stored as read.
            processed.ContentObject.Checksum = bytes[length - 2];

            return processed;
        }

        public static void processMessageHeader(byte[] bytes, TramigoProcessedData processedData)
        {
            // Each header word is big-endian on the wire; swapping the two bytes makes
            // BitConverter read it correctly on a little-endian host. For example, bytes[1]=0x00
            // and bytes[2]=0x10 give MsgID 16. MsgID and MsgEncapsulation are signed, so wire
            // values above 0x7FFF come out negative.
            byte[] bytesTemp = { bytes[2], bytes[1] };
            short MsgID = BitConverter.ToInt16(bytesTemp, 0);
            processedData.ContentObject.MsgID = MsgID;

            bytesTemp = new byte[] { bytes[4], bytes[3] };
            ushort MsgBodyAttr = BitConverter.ToUInt16(bytesTemp, 0);
            processedData.ContentObject.MsgBodyAttr = MsgBodyAttr;

            bytesTemp = new byte[] { bytes[6], bytes[5] };
            ushort MsgSequenceNumber = BitConverter.ToUInt16(bytesTemp, 0);
            processedData.ContentObject.MsgSequenceNumber = MsgSequenceNumber;

            bytesTemp = new byte[] { bytes[8], bytes[7] };
            short MsgEncapsulation = BitConverter.ToInt16(bytesTemp, 0);
            processedData.ContentObject.MsgEncapsulation = MsgEncapsulation;
        }

        public static void processMessage(byte[] bytes, TramigoProcessedData processedData)
        {
            // Any other ID leaves MsgClassID unset, and only the header fields are filled.
            int messageId = processedData.ContentObject.MsgID;

            if (messageId == 2)
            {
                processedData.ContentObject.MsgClassID = 0;
                processUplinkHeartbeat(bytes, processedData);
            }
            else if (messageId == 16)
            {
                processedData.ContentObject.MsgClassID = 1;
                processUplinkTransparentPassthrough(bytes, processedData);
            }
            else if (messageId == 22)
            {
                processedData.ContentObject.MsgClassID = 2;
                processUplinkVehicleCompatibilityData(bytes, processedData);
            }
        }

        public static void processUplinkVehicleCompatibilityData(byte[] bytes, TramigoProcessedData processedData)
        {
            // Needs indices 9 to 11 for vehicle type, sub-type and count; the body starts right
            // after the header at index 9.
            if (bytes.Length < 12)
            {
                return;
            }

            processedData.ContentObject.VehicleType = bytes[9];
            processedData.ContentObject.SubMessageType = bytes[10];
            processedData.ContentObject.SubMessageTypeDescription = CanbusConstants.GetDescriptionSubMessageTypesKD031(processedData.ContentObject.SubMessageType);
            processedData.ContentObject.DataCount = bytes[11];

            //Get Vehicle Details
            if (processedData.ContentObject.SubMessageType == 22)
            {
                // The list is created only when HasProperty reports none, so entries from an
                // earlier call on the same object are kept.
                if (!processedData.HasProperty("VehicleData"))
                {
                    processedData.ContentObject.VehicleData = new List<ExpandoObject>();
                }

                List<ExpandoObject> vehicleDataList = processedData.ContentObject.VehicleData;

                // Entries start at index 12, and each takes 3 header bytes plus its declared
                // length. For example, a length byte of 4 at index 14 moves the next entry to 19.
                int tempByte = 12;
                for (int i = 0; i < processedData.ContentObject.DataCount; i++)
                {
                    // Stops at the first entry whose header or value would run past the array, so
                    // a truncated frame yields fewer than DataCount entries.
                    if (!HasDataField(bytes, tempByte))
                    {
                        break;
                    }

                    dynamic vehicleDetailData = new ExpandoObject();

                    CanbusKD031Processor.processDataVehicle(bytes, tempByte, vehicleDetailData);
                    // VehicleDataLength is the raw length byte stored by processDataVehicle.
                    tempByte += (int)vehicleDetailData.VehicleDataLength + 3;

                    vehicleDataList.Add(vehicleDetailData);
                }
            }
        }

        public static void processUplinkHeartbeat(byte[] bytes, TramigoProcessedData processedData)
        {
            // Needs indices 9 to 13: frame sequence (2 bytes), OBD status, ignition status and
            // data count.
            if (bytes.Length < 14)
            {
                return;
            }

            // The frame sequence number is big-endian at indices 9 and 10, read as a signed short.
            byte[] bytesFrameSQTemp = { bytes[10], bytes[9] };
            processedData.ContentObject.FrameSequenceNumber = BitConverter.ToInt16(bytesFrameSQTemp, 0);
            processedData.ContentObject.OBDStatus = bytes[11];
            processedData.ContentObject.OBDStatusDescription = CanbusConstants.GetDescriptionOBDStatusesKD031(processedData.ContentObject.OBDStatus);
            processedData.ContentObject.IgnitionStatus = bytes[12];
            processedData.ContentObject.DataCount = bytes[13];

            // The data fields of a heartbeat start at index 14, which processData uses as its
            // start.
            CanbusKD031Processor.processData(bytes, processedData);
        }

        public static void processUplinkTransparentPassthrough(byte[] bytes, TramigoProcessedData processedData)
        {
            if (bytes.Length < 12)
            {
                return;
            }

            processedData.ContentObject.VehicleType = bytes[9];

            processedData.ContentObject.SubMessageType = bytes[10];
            processedData.ContentObject.SubMessageTypeDescription = CanbusConstants.GetDescriptionSubMessageTypesKD031(processedData.ContentObject.SubMessageType);
            processedData.ContentObject.DataCount = bytes[11];

            if (processedData.ContentObject.SubMessageType == 1)
            {
                if (!processedData.HasProperty("CanbusData"))
                {
                    processedData.ContentObject.CanbusData = new List<ExpandoObject>();
                }

                List<ExpandoObject> canbusDataList = processedData.ContentObject.CanbusData;

                int tempByte = 12;
                // Builds one comma-separated summary. A separator is added only when both the text
                // so far and the new piece are non-empty, so pieces "A", "" and "B" give "A, B".
                string infoDetailsString = "";
                for (int i = 0; i < processedData.ContentObject.DataCount; i++)
                {
                    if (!HasDataField(bytes, tempByte))
                    {
                        break;
                    }

                    dynamic dataStream = new ExpandoObject();

                    string infoDetails = CanbusKD031Processor.processDataStream(bytes, tempByte, dataStream);
                    // Together with the length added below, this advances by 3 header bytes plus
                    // the value length.
                    tempByte += 3;

                    if (i > 0 && i < processedData.ContentObject.DataCount && infoDetails != "" && infoDetailsString != "")
                    {
                        infoDetailsString += ", ";
                    }
                    infoDetailsString += infoDetails;

                    tempByte += (int)dataStream.DataStreamLength;

                    canbusDataList.Add(dataStream);
                }

                //store details data
                processedData.ContentObject.Info_Details = infoDetailsString;
                // Returns so sub-type 1 is never also checked as sub-type 2.
                return;
            }

            if (processedData.ContentObject.SubMessageType == 2)
            {
                if (!processedData.HasProperty("TroubleCodesData"))
                {
                    processedData.ContentObject.TroubleCodesData = new List<ExpandoObject>();
                }

                List<ExpandoObject> troubleCodes = processedData.ContentObject.TroubleCodesData;

                int tempByte = 12;
                for (int i = 0; i < processedData.ContentObject.DataCount; i++)
                {
                    // Trouble codes have no ID or length header and are fixed 8-byte records.
                    // DataCount 2 uses indices 12 to 27 and so needs at least 28 bytes.
                    if (tempByte + 8 > bytes.Length)
                    {
                        break;
                    }

                    dynamic troubleCode = new ExpandoObject();

                    processTroubleCodes(bytes, tempByte, troubleCode);
                    tempByte += 8;

                    troubleCodes.Add(troubleCode);
                }
            }
        }

        public static void processData(byte[] bytes, TramigoProcessedData processedData)
        {
            int dataCount = processedData.ContentObject.DataCount;
            // With a count of zero, CanbusData is neither created nor touched.
            if (dataCount <= 0)
            {
                return;
            }

            //get data
            if (!processedData.HasProperty("CanbusData"))
            {
                processedData.ContentObject.CanbusData = new List<ExpandoObject>();
            }

            List<ExpandoObject> canbusData = processedData.ContentObject.CanbusData;

            int tempByte = 14;
            for (int i = 0; i < dataCount; i++)
            {
                // Three bytes are needed to read the ID and the length byte.
                if (tempByte + 3 > bytes.Length)
                {
                    break;
                }

                //get data Id
                short dataId = BitConverter.ToInt16(new byte[] { bytes[tempByte + 1], bytes[tempByte] }, 0);
                int dataLength = (int)bytes[tempByte + 2];

                // IDs 3, 5 and 40 go to UnusedCanbusData, and only when their whole value lies
                // inside the array.
                if (new int[] { 3, 5, 40 }.Contains(dataId))
                {
                    if (tempByte + 3 + dataLength > bytes.Length)
                    {
                        break;
                    }
                    processUnusedData(bytes, tempByte, dataId, dataLength, processedData);
                    tempByte += (3 + dataLength);
                    continue;
                }

                // ID 48 is a container. The byte at +3 is a count of nested streams that start at
                // +4, and the outer length byte is not used to skip it. For example, a count of 2
                // with nested lengths 1 and 2 gives stdDataLength 4 + 5 = 9 and advances tempByte
                // by 13.
                if (dataId == 48)
                {
                    if (tempByte + 4 > bytes.Length)
                    {
                        break;
                    }

                    int standardDataLength = bytes[tempByte + 3];

                    int stdDataLength = 0;
                    int dataStreamByteTemp = tempByte + 4;

                    string infoDetails = "";
                    for (int j = 0; j < standardDataLength; j++)
                    {
                        if (!HasDataField(bytes, dataStreamByteTemp))
                        {
                            break;
                        }

                        dynamic dataStream = new ExpandoObject();

                        string standardData = CanbusKD031Processor.processDataStream(bytes, dataStreamByteTemp, dataStream);
                        // Uses the same separator rule as the passthrough summary.
                        if (j > 0 && j < standardDataLength && standardData != "" && infoDetails != "")
                        {
                            infoDetails += ", ";
                        }
                        infoDetails += standardData;

                        dataStreamByteTemp += 3;

                        dataStreamByteTemp += (int)dataStream.DataStreamLength;
                        stdDataLength += 3 + (int)dataStream.DataStreamLength;

                        canbusData.Add(dataStream);
                    }

                    //store details data
                    processedData.ContentObject.Info_Details = infoDetails;

                    // The advance is based on the nested bytes actually read; if the inner loop
                    // stopped early, the next outer field is read from where it stopped.
                    tempByte += 4 + stdDataLength;
                }
                else
                {
                    // Other IDs are skipped by their declared length without being decoded.
                    tempByte += (3 + dataLength);
                }
            }

            processedData.ContentObject.CanbusData = canbusData;
        }

        /// <summary>
        /// Callers have already checked that offset + 3 + dataLength fits in bytes, so the copies
        /// below stay in range.
        /// </summary>
        public static void processUnusedData(byte[] bytes, int offset, short dataId, int dataLength, TramigoProcessedData processedData)
        {
            //definition purpose
            if (!processedData.HasProperty<List<ExpandoObject>>("UnusedCanbusData"))
            {
                processedData.ContentObject.UnusedCanbusData = new List<ExpandoObject>();
            }

            List<ExpandoObject> unusedCanbusData = processedData.ContentObject.UnusedCanbusData;

            if (dataId == 3)
            {
                byte[] byteVoltageOBD = new byte[dataLength];
                Array.Copy(bytes, offset + 3, byteVoltageOBD, 0, dataLength);

                dynamic infoVoltageOBD = new ExpandoObject();
                infoVoltageOBD.UnusedDataName = "OBD Voltage";
                infoVoltageOBD.UnusedDataId = dataId;
                infoVoltageOBD.UnusedDataLength = dataLength;
                infoVoltageOBD.UnusedDataHexValue = Helper.BytesToHex(byteVoltageOBD);

                // The whole value is reversed and its first two bytes are read, so for a 2-byte
                // value this is big-endian. For example, 0x00 0x7B gives 123, stored as "12.3". A
                // shorter value gets only the hex form.
                if (byteVoltageOBD.Length >= 2)
                {
                    Array.Reverse(byteVoltageOBD);
                    ushort numVal = BitConverter.ToUInt16(byteVoltageOBD, 0);
                    infoVoltageOBD.UnusedDataValue = Math.Round(numVal / (decimal)10.0, 2).ToString();
                }

                //store it
                unusedCanbusData.Add(infoVoltageOBD);

                return;
            }

            if (dataId == 5)
            {
                byte[] byteTroubleCode = new byte[dataLength];
                Array.Copy(bytes, offset + 3, byteTroubleCode, 0, dataLength);

                dynamic infoTroubleCode = new ExpandoObject();
                infoTroubleCode.UnusedDataName = "Trouble Code";
                infoTroubleCode.UnusedDataId = dataId;
                infoTroubleCode.UnusedDataLength = dataLength;
                infoTroubleCode.UnusedDataHexValue = Helper.BytesToHex(byteTroubleCode);

                unusedCanbusData.Add(infoTroubleCode);
                return;
            }

            if (dataId == 40)
            {
                byte[] byteOBDCompatibilityFlag = new byte[dataLength];
                Array.Copy(bytes, offset + 3, byteOBDCompatibilityFlag, 0, dataLength);

                dynamic infoOBD = new ExpandoObject();
                infoOBD.UnusedDataName = "OBD Compatibility Flag";
                infoOBD.UnusedDataId = dataId;
                infoOBD.UnusedDataLength = dataLength;
                infoOBD.UnusedDataHexValue = Helper.BytesToHex(byteOBDCompatibilityFlag);

                //store it
                unusedCanbusData.Add(infoOBD);
            }
        }

        /// <summary>
        /// The value starts at offset + 3; the converter fills further fields on dataStream and
        /// returns the text appended to Info_Details.
        /// </summary>
        public static string processDataStream(byte[] bytes, int offset, dynamic dataStream)
        {
            dataStream.DataStreamID = BitConverter.ToUInt16(new byte[] { bytes[offset + 1], bytes[offset] }, 0);
            dataStream.DataStreamLength = bytes[offset + 2];

            return CanbusKD031DataConverter.ComputeDataStream(bytes, offset + 3, dataStream);
        }

        private static bool HasDataField(byte[] bytes, int offset)
        {
            // The first test is evaluated first, so the length byte at offset + 2 is read only
            // when it exists. For a 20-byte array, offset 17 passes the first test, and the second
            // test then requires bytes[19] to be 0.
            return offset + 3 <= bytes.Length && offset + 3 + bytes[offset + 2] <= bytes.Length;
        }


        public static void processDataVehicle(byte[] bytes, int offset, dynamic vehicleDetailData)
        {
            // Same ID and length layout as processDataStream, with the value decoded by
            // ComputeVehicleData.
            vehicleDetailData.VehicleDataID = BitConverter.ToUInt16(new byte[] { bytes[offset + 1], bytes[offset] }, 0);
            vehicleDetailData.VehicleDataLength = bytes[offset + 2];

            CanbusKD031DataConverter.ComputeVehicleData(bytes, offset + 3, vehicleDetailData);
        }

        public static void processTroubleCodes(byte[] bytes, int offset, dynamic troubleCode)
        {
            // Fixed record size. Buffer.BlockCopy throws if fewer than 8 bytes remain, which the
            // caller checks beforehand.
            int length = 8;
            byte[] byteTroubleCode = new byte[length];
            Buffer.BlockCopy(bytes, offset, byteTroubleCode, 0, length);

            troubleCode.Length = length;
            troubleCode.Value = Helper.BytesToHex(byteTroubleCode);
        }
    }
}
