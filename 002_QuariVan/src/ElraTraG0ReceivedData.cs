/*
 * Splits a raw received buffer into frames that each run from a '*' byte to the next '#' byte,
 * delimiters included. NormalizeData hands the buffer to splitMultipleMessages and wraps each
 * frame in a new object that keeps the same client.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.ComponentModel.DataAnnotations.Schema;
using NLog;
using Newtonsoft.Json;
using NodaTime.Text;
using System.Net.Sockets;
using RabbitMQ.Client.Events;
using RabbitMQ.Client;

namespace QuariVan
{
    public class ElraTraG0ReceivedData : TMClientReceivedData
    {

        public ElraTraG0ReceivedData(ITMClient client, byte[] data) : base(client, data)
        {
        }

        public ElraTraG0ReceivedData(TMClientReceivedData tmClientReceivedData) : base(tmClientReceivedData)
        {
        }

        /// <summary>
        /// Returns an empty list when the buffer holds no complete frame.
        /// </summary>
        public static List<ElraTraG0ReceivedData> NormalizeData(TMClientReceivedData args)
        {
            List<byte[]> datas = splitMultipleMessages(args.Data);
            List<ElraTraG0ReceivedData> normalizedData = new List<ElraTraG0ReceivedData>();
            foreach (byte[] singleData in datas)
            {
                var normalizedReceivedDataObj = new ElraTraG0ReceivedData(args.Client, singleData);
                normalizedData.Add(normalizedReceivedDataObj);
            }
            return normalizedData;
        }
        static List<byte[]> splitMultipleMessages(byte[] data)
        {
            List<byte[]> splittedData = new List<byte[]>();
            // Null means no frame is open, so bytes that lie between frames are dropped.
            List<byte> newSegment = null;
            for (int i = 0; i < data.Length; i++)
            {
                byte byteData = data[i];
                // A second '*' discards the open segment and starts a new one, so "*ab*cd#" yields
                // only "*cd#".
                if (byteData == 42) // starting with '*'
                {
                    newSegment = new List<byte>();
                    newSegment.Add(byteData);
                }else if(byteData == 35) // end with '#'
                {
                    // A '#' with no open frame is ignored.
                    if(newSegment != null)
                    {
                        newSegment.Add(byteData);
                        splittedData.Add(newSegment.ToArray());
                        newSegment = null;
                    }
                }
                else
                {
                    if (newSegment != null)
                    {
                        newSegment.Add(byteData);
                    }
                }
            }
            // A frame still open at the end of the buffer is dropped.
            return splittedData;
        }
    }
}
