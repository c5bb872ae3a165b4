/*
 * Represents one received frame delimited by bytes 40 and 41 (ASCII parentheses), with a one-byte
 * checksum just before the closing byte. NormalizeData splits a raw buffer into such frames. The
 * instance members read the payload between the opening byte and the checksum and unescape it
 * through ElraTraProcessor. They use the unescaped form to verify the checksum and compare the
 * six-byte id. The unescaped frame is built once and cached in _revertedData.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuariVan
{
    public class ElraTraReceivedData : TMClientReceivedData
    {
        public ElraTraReceivedData(ITMClient client, byte[] data) : base(client, data)
        {
        }

        public ElraTraReceivedData(TMClientReceivedData tmClientReceivedData)
            : base(tmClientReceivedData)
        {
        }

        /// <summary>
        /// Normalize data by unwraping ( -> ) and unescaping ( ) escaped chars to check the real CRC
        /// </summary>
        public byte[] DataEscaped
        {
            get
            {
                // Built lazily on first read: the unescaped payload between the original
                // delimiters, with the received checksum byte copied unchanged rather than
                // recomputed.
                if (_revertedData == null)
                {
                    var acum = new List<byte>();

                    byte[] toEscape = ElraTraProcessor.UnescapeData(GetDataForChecksum());

                    acum.Add(40);
                    acum.AddRange(toEscape);
                    acum.Add(GetCurrentChecksum());
                    acum.Add(41);

                    string test = Helper.BytesToHex(acum.ToArray());
                    logger.Info("Server Escape Data: " + test);

                    _revertedData = acum.ToArray();
                }

                return _revertedData;
            }
        }

        public byte GetCurrentChecksum()
        {
            // Layout is opening byte, payload, checksum, closing byte, so the checksum sits second
            // from the end.
            int pos = _data.Length - 2;
            var checksum = _data[pos];

            return checksum;
        }

        public byte[] GetDataForChecksum()
        {
            // Example: a 10-byte frame gives position 7, copying indices 1 to 7; frames of 3 bytes
            // or fewer yield null.
            int position = _data.Length - 3;

            if (position > 0)
            {
                byte[] toReturn = new byte[position];
                Buffer.BlockCopy(_data, 1, toReturn, 0, position);

                return toReturn;
            }

            return null;
        }

        public string GetIdRaw()
        {
            byte[] data = new byte[6];
            // The id is the first six payload bytes as hex, taken from the frame as received.
            Buffer.BlockCopy(_data, 1, data, 0, 6);
            var rawId = Helper.BytesToHex(data);

            return rawId;
        }

        public string GetIdReverted()
        {
            byte[] dataEscaped = DataEscaped;

            byte[] data = new byte[6];
            Buffer.BlockCopy(dataEscaped, 1, data, 0, 6);
            var rawId = Helper.BytesToHex(data);

            return rawId;
        }

        public bool IsIdEscaped()
        {
            string raw = GetIdRaw();
            // The two differ when unescaping changed any of the first six bytes after the opening
            // byte.
            string reverted = GetIdReverted();

            return raw != reverted;
        }

        public bool HasEscapedData()
        {
            // Reading DataEscaped ensures _revertedData is built; the frame has escaped data when
            // unescaping made it shorter.
            byte[] r = DataEscaped;

            return _data.Length > _revertedData.Length;
        }

        public byte Checksum
        {
            get
            {
                if (_data.Length > 0)
                {
                    var pos = _data.Length;
                    return _data[pos - 2];
                }
                else
                {
                    throw new Exception("Invalid data. Data length is invalid.");
                }
            }
        }

        public bool IsValidChecksum()
        {
            byte[] unwrapped = ElraTraProcessor.UnescapeData(this.GetDataForChecksum());

            // The checksum is computed over the unescaped payload but compared with the byte as
            // received.
            byte rawChecksum = ElraTraProcessor.CreateChecksum(unwrapped);

            return rawChecksum == this.Checksum;
        }

        public static List<ElraTraReceivedData> NormalizeData(TMClientReceivedData args)
        {
            var datas = splitMultipleMessages(args.Data);

            var toReturn = new List<ElraTraReceivedData>();

            foreach (var data in datas)
            {
                var newRecord = new ElraTraReceivedData(args.Client, data);
                toReturn.Add(newRecord);
            }

            return toReturn;
        }

        /// <summary>
        /// Trata a inexistencia de number na WIAP14 que define quantos pacotes serão enviados
        /// </summary>
        private static List<byte[]> splitMultipleMessages(byte[] data)
        {
            var toReturn = new List<byte[]>();

            List<byte> acum = null;

            // A byte 40 starts a new frame and drops any unfinished one; 41 emits the open frame;
            // other bytes are kept only inside a frame. Example: "x(AB(CD)y(E" yields only "(CD)".
            for (int i = 0; i < data.Length; i++)
            {
                byte row = data[i];

                if (row == 40)
                {
                    acum = new List<byte>();
                    acum.Add(row);
                }
                else if (row == 41)
                {
                    if (acum != null)
                    {
                        acum.Add(row);

                        toReturn.Add(acum.ToArray());
                        acum = null;
                    }
                }
                else
                {
                    if (acum != null)
                    {
                        acum.Add(row);
                    }
                }
            }

            return toReturn;
        }
    }
}
