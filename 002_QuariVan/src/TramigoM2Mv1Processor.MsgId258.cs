/*
 * Decodes a message 258 payload by running the 256 decode first, then adding three length bytes, a
 * 16-bit class, a two-character UTF-16 country code and three fixed-width UTF-16 name fields.
 */
using System;
using System.Text;

namespace QuariVan
{

	public partial class TramigoM2Mv1Processor : TramigoProcessor
	{
		private static void processMsgId258(byte[] bytes, TramigoProcessedData dest)
		{
			processMsgId256(bytes, dest);
			// Set after the 256 decode so that the 258 type is the value kept.
			dest.ContentObject.Type = MSG_ID_258;
			dest.ContentObject.id1Length = bytes[64];
			dest.ContentObject.id2Length = bytes[65];
			dest.ContentObject.id3Length = bytes[66];
			dest.ContentObject.reserved = bytes[67];
			dest.ContentObject.mClass = BitConverter.ToUInt16(bytes, 68);
			dest.ContentObject.countryCodeBytes = new byte[4];
			Buffer.BlockCopy(bytes, 70, dest.ContentObject.countryCodeBytes, 0, 4);
			// All four bytes are decoded, giving two UTF-16 characters with no trimming.
			dest.ContentObject.countryCode = Encoding.Unicode.GetString(dest.ContentObject.countryCodeBytes);
			dest.ContentObject.name1Bytes = new byte[80];
			Buffer.BlockCopy(bytes, 74, dest.ContentObject.name1Bytes, 0, 80);
			// The length byte counts bytes, not characters, capped at the 80-byte field: a value
			// of 10 decodes five characters.
			dest.ContentObject.name1 = Encoding.Unicode.GetString(dest.ContentObject.name1Bytes, 0, Math.Min((int)bytes[64], dest.ContentObject.name1Bytes.Length));
			dest.ContentObject.name2Bytes = new byte[60];
			Buffer.BlockCopy(bytes, 154, dest.ContentObject.name2Bytes, 0, 60);
			dest.ContentObject.name2 = Encoding.Unicode.GetString(dest.ContentObject.name2Bytes, 0, Math.Min((int)bytes[65], dest.ContentObject.name2Bytes.Length));
			dest.ContentObject.name3Bytes = new byte[40];
			Buffer.BlockCopy(bytes, 214, dest.ContentObject.name3Bytes, 0, 40);
			dest.ContentObject.name3 = Encoding.Unicode.GetString(dest.ContentObject.name3Bytes, 0, Math.Min((int)bytes[66], dest.ContentObject.name3Bytes.Length));
		}
	}

}
