using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.ComponentModel.DataAnnotations.Schema;
using NLog;
using Newtonsoft.Json;
using NodaTime.Text;
using System.Security.Cryptography;
using RabbitMQ.Client.Events;
using RabbitMQ.Client;
using NodaTime;

namespace QuariVan
{
    public class ElraTraProcessedData : ProcessedData
    {
        public ElraTraProcessedData()
        {
        }

        public byte Start;
        public byte[] DeviceId;
        public byte[] CommandWord;
        public byte[] Length;
        public byte[] Content;
        public byte CheckSum;
        public byte End;
        public string GetDeviceIdString()
        {
            return BitConverter.ToString(this.DeviceId).Replace("-", "");
        }
        public string GetCommandWordString()
        {
            return Helper.BytesToHex(CommandWord);
        }
        /// <summary>
        /// Both arguments are hex text, turned into bytes before framing.
        /// </summary>
        public byte[] CreateResponse(string commandWord, string content)
        {
            var commWordBytes = Helper.HexToBytes(commandWord);
            var contentbytes = Helper.HexToBytes(content);
            return this.CreateResponse(commWordBytes, contentbytes);
        }
        /// <summary>
        /// Frame layout: 0x28, escaped device id, command word, two-byte length and content,
        /// checksum, 0x29.
        /// </summary>
        public byte[] CreateResponse(byte[] commandWordBytes, byte[] contentByte)
        {


            List<byte> responseDatList = new List<byte>();
            // device id
            responseDatList.AddRange(this.DeviceId);
            responseDatList.AddRange(commandWordBytes);
            // length
            var lengthbytes = Helper.HexToBytes(Convert.ToString(contentByte.Length, 16).PadLeft(4, '0'));
            responseDatList.AddRange(lengthbytes);
            // content
            responseDatList.AddRange(contentByte);

            // The whole body between the start byte and the checksum is escaped, as the receiver
            // unescapes it all.
            responseDatList = new List<byte>(ElraTraProcessor.EscapeData(responseDatList.ToArray()));

            // Checksum covers the escaped body, taken before the end byte and the start byte are
            // added.
            var checksum = ElraTraProcessor.CreateChecksum(responseDatList.ToArray());
            responseDatList.Add(checksum);
            // end ')'
            responseDatList.Add(0x29);

            // begin
            responseDatList.Insert(0, 0x28);
            return responseDatList.ToArray();
        }
    }
}
