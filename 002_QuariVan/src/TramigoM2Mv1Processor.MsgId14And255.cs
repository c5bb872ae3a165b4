/*
 * Decodes two fixed-layout message payloads into dest.ContentObject, reading 16-bit fields at
 * fixed byte offsets.
 */
using System;
using System.Net.Sockets;
using NLog;

namespace QuariVan
{
    public partial class TramigoM2Mv1Processor : TramigoProcessor
    {
        /// <summary>
        /// Needs at least 88 bytes: four 16-bit fields at offsets 0, 2, 4 and 6, then 80 bytes from
        /// offset 8; shorter input makes BitConverter or Buffer.BlockCopy throw.
        /// </summary>
        private static void processMsgId14(byte[] bytes, TramigoProcessedData dest)
        {
            dest.ContentObject.Type = MSG_ID_255;

            dest.ContentObject.dataLength = BitConverter.ToUInt16(bytes, 0);
            dest.ContentObject.setIdentifier = BitConverter.ToUInt16(bytes, 2);
            dest.ContentObject.bodyFlags = BitConverter.ToUInt16(bytes, 4);
            dest.ContentObject.reserved = BitConverter.ToUInt16(bytes, 6);
            dest.ContentObject.consoleBytes = new byte[80];
            Buffer.BlockCopy(bytes, 8, dest.ContentObject.consoleBytes, 0, 80);
        }

        /// <summary>
        /// Needs at least 4 bytes: the reference at offset 0 and the ack code at offset 2.
        /// </summary>
        private static void processMsgId255(byte[] bytes, TramigoProcessedData dest)
        {
            dest.ContentObject.Type = MSG_ID_255;
            dest.ContentObject.msgReference = BitConverter.ToUInt16(bytes, 0);
            dest.ContentObject.ackCode = BitConverter.ToUInt16(bytes, 2);
        }

    }
}
