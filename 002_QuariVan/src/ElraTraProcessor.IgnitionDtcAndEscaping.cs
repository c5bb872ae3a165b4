/*
 * Decodes two payload kinds from dest.Content into ExpandoObject results stored on
 * dest.ContentObject, and supplies byte-level framing helpers. The ignition decoder reads fields
 * at fixed offsets from a payload of at least 18 bytes. The engine code decoder splits the payload
 * into 3-byte records and renders each record as a prefixed hex string. EscapeData and
 * UnescapeData are inverses over the reserved bytes 0x28, 0x29 and 0x3D. Both build a hex string
 * and convert it back through Helper.HexToBytes. CreateChecksum XORs all bytes together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Dynamic;
using System.Text.Json;

namespace QuariVan
{
    public partial class ElraTraProcessor : TMProcessor
    {
        /// <summary>
        /// Layout: byte 0 is the status, bytes 1-2 the big-endian journey id, bytes 3-8 a six-byte
        /// date-time, bytes 9-12 latitude and bytes 13-17 longitude, for 18 bytes in all.
        /// </summary>
        private static void processIgnitionReport(byte[] data, ElraTraProcessedData dest)
        {
            byte[] content = dest.Content;
            dynamic o = new ExpandoObject();
            // A missing or short payload still yields an object with every property present and
            // set to null, so consumers see the same shape either way.
            if (content == null || content.Length < 18)
            {
                o.IgnitionStatus = null;
                o.JourneyIdInt = null;
                o.ChinaDateTimeObject = null;
                o.UtcDateTimeObject = null;
                o.LatitudeDec = null;
                o.LongitudeDec = null;
                dest.ContentObject = o;

                return;
            }

            o.IgnitionStatus = content[0];

            byte[] journeyIdByte = new byte[2];
            Buffer.BlockCopy(content, 1, journeyIdByte, 0, 2);
            // On a little-endian host, reversing lets BitConverter read the big-endian pair, so
            // 0x01 0x02 gives 258. The result is signed: 0x80 0x00 gives -32768.
            Array.Reverse(journeyIdByte);
            o.JourneyIdInt = BitConverter.ToInt16(journeyIdByte, 0);

            byte[] dateTime = new byte[6];
            Buffer.BlockCopy(content, 3, dateTime, 0, 6);
            o.ChinaDateTimeObject = Helper.getDateTimeObject(dateTime);
            // The decoded time is taken as China local time, and the UTC value is derived from the
            // property set just above, so the two steps must stay in this order.
            o.UtcDateTimeObject = Helper.ConvertLocalToUtc(o.ChinaDateTimeObject, CHINA_TIMEZONE);

            byte[] lat = new byte[4];
            Buffer.BlockCopy(content, 9, lat, 0, 4);
            o.LatitudeDec = Helper.getLatitude(lat);

            byte[] lon = new byte[5];
            Buffer.BlockCopy(content, 13, lon, 0, 5);
            o.LongitudeDec = Helper.getLongitude(lon);

            dest.ContentObject = o;
        }

        private static void processEngineDtc(byte[] data, ElraTraProcessedData dest)
        {
            byte[] content = dest.Content;

            dynamic o = new ExpandoObject();
            // Only null is handled here. Empty content makes no records, so the object is stored
            // without any properties at all.
            if (content == null)
            {
                o.CodesList = null;
                o.CodesStrList = null;
                o.CodesStr = null;
                dest.ContentObject = o;

                return;
            }

            int codeCount = 0;
            List<byte[]> codeList = new List<byte[]>();
            // Trailing bytes that do not fill a whole record are dropped; a 7-byte payload gives
            // two records and ignores the last byte.
            while (codeCount + 3 <= content.Length)
            {
                byte[] singleCode = new byte[3];
                Buffer.BlockCopy(content, codeCount, singleCode, 0, 3);
                codeCount += 3;
                codeList.Add(singleCode);
            }

            // With no full record, the stored ExpandoObject has no properties, unlike the null
            // branch, which sets them to null.
            if (codeList.Count > 0)
            {
                List<string> codeStrList = new List<string>();
                foreach (byte[] codeByte in codeList)
                {
                    // Records whose third byte is 0x02 stay in CodesList but get no string. This
                    // means CodesStrList can be shorter than CodesList and its indexes need not
                    // match.
                    if (codeByte[2] != 0x02)
                    {
                        string tempCodeString = Helper.BytesToHex(new byte[] { codeByte[0], codeByte[1] });
                        // The high nibble of the first byte picks the letter and digit, and the
                        // hex text drops its first character, which is that nibble. For example,
                        // 0x41 0x23 gives "4123", nibble 0x40 and remainder "123", producing
                        // "C0123".
                        byte typeByte = (byte)(0xF0 & codeByte[0]);
                        tempCodeString = tempCodeString.Substring(1);
                        if (typeByte == 0x00)
                        {
                            tempCodeString = "P0" + tempCodeString;
                        }
                        else if (typeByte == 0x10)
                        {
                            tempCodeString = "P1" + tempCodeString;
                        }
                        else if (typeByte == 0x20)
                        {
                            tempCodeString = "P2" + tempCodeString;
                        }
                        else if (typeByte == 0x30)
                        {
                            tempCodeString = "P3" + tempCodeString;
                        }
                        else if (typeByte == 0x40)
                        {
                            tempCodeString = "C0" + tempCodeString;
                        }
                        else if (typeByte == 0x50)
                        {
                            tempCodeString = "C1" + tempCodeString;
                        }
                        else if (typeByte == 0x60)
                        {
                            tempCodeString = "C2" + tempCodeString;
                        }
                        else if (typeByte == 0x70)
                        {
                            tempCodeString = "C3" + tempCodeString;
                        }
                        else if (typeByte == 0x80)
                        {
                            tempCodeString = "B0" + tempCodeString;
                        }
                        else if (typeByte == 0x90)
                        {
                            tempCodeString = "B1" + tempCodeString;
                        }
                        else if (typeByte == 0xA0)
                        {
                            tempCodeString = "B2" + tempCodeString;
                        }
                        else if (typeByte == 0xB0)
                        {
                            tempCodeString = "B3" + tempCodeString;
                        }
                        else if (typeByte == 0xC0)
                        {
                            tempCodeString = "U0" + tempCodeString;
                        }
                        else if (typeByte == 0xD0)
                        {
                            tempCodeString = "U1" + tempCodeString;
                        }
                        else if (typeByte == 0xE0)
                        {
                            tempCodeString = "U2" + tempCodeString;
                        }
                        else if (typeByte == 0xF0)
                        {
                            tempCodeString = "U3" + tempCodeString;
                        }

                        codeStrList.Add(tempCodeString);
                    }
                }

                o.CodesList = codeList;
                o.CodesStrList = codeStrList;
                // CodesStr holds the same strings as JSON array text, such as ["C0123"].
                o.CodesStr = JsonSerializer.Serialize(codeStrList.ToArray());
            }

            dest.ContentObject = o;
        }

        public static byte[] EscapeData(string hex)
        {
            return EscapeData(Helper.HexToBytes(hex));
        }

        /// <summary>
        /// Each reserved byte becomes 0x3D followed by a marker: 0x28 becomes 3D 15, 0x29 becomes
        /// 3D 14 and 0x3D becomes 3D 00. Other bytes pass unchanged, so the output grows by one
        /// byte per reserved input byte; 0x01 0x28 becomes 0x01 0x3D 0x15.
        /// </summary>
        public static byte[] EscapeData(byte[] data)
        {
            string tempStr = "";
            foreach (byte b in data)
            {
                if (b == 0x28)
                {
                    tempStr += (0x3D).ToString("X2");
                    tempStr += (0x15).ToString("X2");
                }
                else if (b == 0x29)
                {
                    tempStr += (0x3D).ToString("X2");
                    tempStr += (0x14).ToString("X2");
                }
                else if (b == 0x3D)
                {
                    tempStr += (0x3D).ToString("X2");
                    tempStr += (0x00).ToString("X2");
                }
                else
                {
                    tempStr += b.ToString("X2");
                }
            }

            byte[] escapedBytes = Helper.HexToBytes(tempStr);
            return escapedBytes;
        }

        public static byte[] UnescapeData(string hex)
        {
            return UnescapeData(Helper.HexToBytes(hex));
        }

        /// <summary>
        /// Consumes a 0x3D together with its marker to restore the reserved byte. A 0x3D followed
        /// by any other byte, or standing last, is copied as is, and its follower is handled on the
        /// next pass.
        /// </summary>
        public static byte[] UnescapeData(byte[] data)
        {
            string tempStr = "";
            for (int i = 0; i < data.Length; i++)
            {
                byte b = data[i];
                bool nextB = i + 1 < data.Length;
                // The 0xFF default is only a placeholder; every branch also checks nextB, so the
                // final byte never pairs with it.
                byte a = 0xFF;
                if (nextB)
                {
                    a = data[i + 1];
                }

                if (b == 0x3D && nextB && a == 0x15)
                {
                    tempStr += (0x28).ToString("X2");
                    // Skips the marker byte so it is not copied as data on the next iteration.
                    i++;
                }
                else if (b == 0x3D && nextB && a == 0x14)
                {
                    tempStr += (0x29).ToString("X2");
                    i++;
                }
                else if (b == 0x3D && nextB && a == 0x00)
                {
                    tempStr += (0x3D).ToString("X2");
                    i++;
                }
                else
                {
                    tempStr += b.ToString("X2");
                }
            }

            byte[] unescapedBytes = Helper.HexToBytes(tempStr);
            return unescapedBytes;
        }

        /// <summary>
        /// XOR of all bytes: empty input gives 0, byte order does not change the result, and 0x01
        /// 0x02 0x03 gives 0x00.
        /// </summary>
        public static byte CreateChecksum(byte[] data)
        {
            byte checksum = 0;
            foreach (byte b in data)
            {
                checksum ^= b;
            }

            return checksum;
        }
    }
}
