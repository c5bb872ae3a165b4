/*
 * Routes Tramigo packets by their first byte to the processor for that protocol: 0x80 legacy, 0x01
 * M2Mv1, 0x02 M2Mv2 and 0x04 M2Mv4. TramigoReceivedData uses IsValidHeader and
 * GetExpectedPacketLength to split and check raw socket data. ProcessHeader reads just the header,
 * and ProcessData decodes a whole packet, giving null for empty data or an unknown first byte.
 */
using System.Net.Sockets;
using QuariVan.EF;
using Microsoft.EntityFrameworkCore;
using NLog;


namespace QuariVan
{
    public class TramigoProcessor : TMProcessor
    {

        protected static NLog.ILogger logger = LogManager.GetCurrentClassLogger();

        public const int PROTOCOL_LEGACY = 0x80;
        public const int PROTOCOL_M2MV1 = 0x01;
        public const int PROTOCOL_M2MV2 = 0x02;
        public const int PROTOCOL_M2MV4 = 0x04;

        /// <summary>
        /// The minimum byte counts are each protocol's header size, with 19 for M2Mv4 matching its
        /// HEADER_SIZE. An unknown first byte fails before any length is checked.
        /// </summary>
        public static bool IsValidHeader(byte[] data)
        {
            if (!TramigoReceivedData.GetIsValidProtocol(data))
            {
                return false;
            }

            if (TramigoReceivedData.GetIsLegacy(data))
            {
                return data.Length >= 20;
            }

            // M2Mv1 is recognised only when the second byte is also zero.
            if (TramigoReceivedData.GetIsM2Mv1(data))
            {
                return data.Length >= 20;
            }

            if (TramigoReceivedData.GetIsM2Mv2(data))
            {
                return data.Length >= 15;
            }

            if (TramigoReceivedData.GetIsM2Mv4(data))
            {
                return data.Length >= 19;
            }

            return false;
        }

        public override ProcessedData Process(TMClientReceivedData data)
        {
            return ProcessData(data);
        }

        /// <summary>
        /// Dispatch here tests only the first byte, so 0x01 data goes to the M2Mv1 reader whatever
        /// its second byte is. The result is null for empty data or any other first byte.
        /// </summary>
        public static int? GetExpectedPacketLength(byte[] data)
        {
            if (data.Length > 0)
            {
                if (data[0] == PROTOCOL_LEGACY)
                {
                    return TramigoLegacyProcessor.GetExpectedPacketLength(data);
                }
                if (data[0] == PROTOCOL_M2MV1)
                {
                    return TramigoM2Mv1Processor.GetExpectedPacketLength(data);
                }
                if (data[0] == PROTOCOL_M2MV2)
                {
                    return TramigoM2Mv2Processor.GetExpectedPacketLength(data);
                }
                if (data[0] == PROTOCOL_M2MV4)
                {
                    return TramigoM2Mv4Processor.GetExpectedPacketLength(data);
                }
            }
            return null;
        }
        
        /// <summary>
        /// Reads only the header of the packet, by the header layout of its protocol; null when
        /// the data does not start with a complete header.
        /// </summary>
        public static TramigoProcessedData ProcessHeader(byte[] data)
        {
            if (!IsValidHeader(data))
            {
                return null;
            }

            var header = new TramigoProcessedData() { ContentObject = new System.Dynamic.ExpandoObject() };
            if (data[0] == PROTOCOL_LEGACY)
            {
                TramigoLegacyProcessor.ProcessHeader(data, header);
            }
            else if (data[0] == PROTOCOL_M2MV1)
            {
                TramigoM2Mv1Processor.processHeader(data, header);
            }
            else if (data[0] == PROTOCOL_M2MV2)
            {
                TramigoM2Mv2Processor.processHeader(data, header);
            }
            else
            {
                // IsValidHeader has already ruled out every first byte except 0x04 by this point.
                TramigoM2Mv4Processor.processHeader(data, header);
            }
            return header;
        }

        /// <summary>
        /// Only a legacy packet carries a ping, as its text payload.
        /// </summary>
        public static bool IsPing(TramigoProcessedData header)
        {
            return header.Protocol == PROTOCOL_LEGACY && TramigoLegacyProcessor.isPing(header.PayloadString);
        }

        public static TramigoProcessedData ProcessData(TMClientReceivedData args)
        {
            if (args.Data.Length > 0)
            {
                // YModem data is checked before the protocol byte, so it never reaches a protocol
                // processor even when its first byte equals a protocol code.
                if (TramigoYModemProcessor.IsYModemData(args))
                {
                    return TramigoYModemProcessor.ProcessData(args);
                }

                if (args.Data[0] == PROTOCOL_LEGACY)
                {
                    return TramigoLegacyProcessor.ProcessData(args);
                }
                else if (args.Data[0] == PROTOCOL_M2MV1)
                {
                    return TramigoM2Mv1Processor.ProcessData(args);
                }
                else if (args.Data[0] == PROTOCOL_M2MV2)
                {
                    return TramigoM2Mv2Processor.ProcessData(args);
                }
                else if (args.Data[0] == PROTOCOL_M2MV4)
                {
                    return TramigoM2Mv4Processor.ProcessData(args);
                }
            }
            return null;
        }
    }
}
