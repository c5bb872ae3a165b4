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

        public override DraleVik Process(TMClientReceivedData data)
        {
            return ProcessData(data);
        }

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
        
        public static TramigoProcessedData ProcessData(TMClientReceivedData args)
        {
            if (args.Data.Length > 0)
            {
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
