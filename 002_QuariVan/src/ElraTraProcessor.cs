/*
 * Turns one received frame into an ElraTraProcessedData. The escaped bytes are split into an
 * 11-byte header and a content block, and the command word then picks a report handler that fills
 * ContentObject. The header has to be parsed first, because the dispatch reads the CommandWord set
 * by that step. Any exception is written to the console, and null is returned.
 */
using System;

namespace QuariVan
{
    public partial class ElraTraProcessor : TMProcessor
    {
        public const string COMMAND_WORD_REPORT_WAKE_UP_SLEEP = "008E";
        public const string COMMAND_WORD_REPORT_GPS_MIXED_INFO = "2084";
        public const string COMMAND_WORD_REPORT_IMEI = "1086";
        public const string COMMAND_WORD_REPORT_DRIVING_REPORT = "3088";
        public const string COMMAND_WORD_REPORT_IGNITION = "3089";
        public const string COMMAND_WORD_REPORT_ENGINE_DTC = "3087";
        public const string COMMAND_WORD_REPORT_HEARTBEAT = "1088";

        public const string CHINA_TIMEZONE = "Asia/Hong_Kong";

        public override ProcessedData Process(TMClientReceivedData data)
        {
            return ProcessData(data.Data);
        }

        public static ElraTraProcessedData ProcessData(byte[] data)
        {
            return ProcessData(new ElraTraReceivedData(null, data));
        }

        public static ElraTraProcessedData ProcessData(ElraTraReceivedData data)
        {
            try
            {
                var escapedData = data.DataEscaped;

                ElraTraProcessedData trackProcessedData = new ElraTraProcessedData();
                processUnifiedProtocol(escapedData, trackProcessedData);
                processContent(escapedData, trackProcessedData);

                return trackProcessedData;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error processing data");
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }

            // This line is reached only after an exception was caught, so callers must handle a
            // null result.
            return null;
        }

        private static void processUnifiedProtocol(byte[] data, ElraTraProcessedData dest)
        {
            // The header sits at fixed offsets: the start byte at 0, the device id at 1–6, the
            // command word at 7–8 and the length at 9–10. A frame shorter than 11 bytes throws
            // here. The stored Length is not used to size the content.
            dest.Start = data[0];
            string startByteString = BitConverter.ToString(new byte[] { dest.Start });

            dest.DeviceId = new byte[6];
            Buffer.BlockCopy(data, 1, dest.DeviceId, 0, 6);

            dest.CommandWord = new byte[2];
            Buffer.BlockCopy(data, 7, dest.CommandWord, 0, 2);

            dest.Length = new byte[2];
            Buffer.BlockCopy(data, 9, dest.Length, 0, 2);
        }

        private static void processContent(byte[] data, ElraTraProcessedData dest)
        {
            int minimumDataSize = 11; //head 1 + devicedId 6 + commandWord 2 + length 2 = 11
            // Content runs from offset 11 up to, but not including, the final 2 bytes. For
            // example, a 20-byte frame gives 20 - 2 - 11 = 7 content bytes. A frame of 13 bytes or
            // fewer leaves Content unassigned here.
            int contentLength = data.Length - 2 - minimumDataSize;
            if (contentLength > 0)
            {
                dest.Content = new byte[contentLength];
                Buffer.BlockCopy(data, minimumDataSize, dest.Content, 0, contentLength);
            }

            // Unmatched command words, including COMMAND_WORD_REPORT_HEARTBEAT, leave
            // ContentObject untouched.
            if (dest.GetCommandWordString() == ElraTraProcessor.COMMAND_WORD_REPORT_WAKE_UP_SLEEP)
            {
                processReportWakeUpSleep(data, dest);
            }
            else if (dest.GetCommandWordString() == ElraTraProcessor.COMMAND_WORD_REPORT_GPS_MIXED_INFO)
            {
                processReportGPSMixedInfo(data, dest);
            }
            else if (dest.GetCommandWordString() == ElraTraProcessor.COMMAND_WORD_REPORT_IMEI)
            {
                processReportIMEI(data, dest);
            }
            else if (dest.GetCommandWordString() == ElraTraProcessor.COMMAND_WORD_REPORT_DRIVING_REPORT)
            {
                processDrivingReport(data, dest);
            }
            else if (dest.GetCommandWordString() == ElraTraProcessor.COMMAND_WORD_REPORT_IGNITION)
            {
                processIgnitionReport(data, dest);
            }
            else if (dest.GetCommandWordString() == ElraTraProcessor.COMMAND_WORD_REPORT_ENGINE_DTC)
            {
                processEngineDtc(data, dest);
            }
        }

        private static void processReportWakeUpSleep(byte[] data, ElraTraProcessedData dest)
        {
            // Byte 0 of the content is IsWakeUp, byte 1 is WakeUpMethod, and bytes 2–7 hold the
            // BCD time. Missing content or content under 8 bytes makes a read throw, so
            // ProcessData returns null.
            dynamic result = new System.Dynamic.ExpandoObject();
            byte[] content = dest.Content;
            result.IsWakeUp = content[0];
            result.WakeUpMethod = content[1];

            byte[] dateBuffer = new byte[6];
            Buffer.BlockCopy(content, 2, dateBuffer, 0, 6);

            // BitConverter.ToString gives uppercase hex pairs joined by dashes, so bytes 0x12,
            // 0x34 become "12-34" and then "1234". Six bytes give 12 characters, which are kept as
            // text rather than parsed.
            result.DateTimeBCD = BitConverter.ToString(dateBuffer).Replace("-", "");

            dest.ContentObject = result;
        }

    }
}
