using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace QuariVan
{
    /// <summary>
    /// Received data for Queclink
    /// </summary>
    public class QueclinkReceivedData : TMClientReceivedData
    {
        public QueclinkReceivedData(ITMClient client, byte[] data) : base(client, data)
        {
        }

        public QueclinkReceivedData(TMClientReceivedData tmClientReceivedData) : base(tmClientReceivedData)
        {
        }

        /// <summary>
        /// 18:56:27:713 Debug QueclinkProcessor 9-afce44fdde44> 32,30,32,31,2C,34,30,34,2C,5F,5F,5F,5F,38,34,2C,30,30,5F,31,2C,30,30,35,65,2C,31,39,66,31,5F,33,32,38,34,39,34,30,31,2C,44,6F,63,6F,6D,6F,2C,30,2C,32,31,37,2C,32,38,2C,32,39,2C,32,36,2C,32,36,2C,32,31,2C,32,39,2C,32,37,2C,32,37,2C,32,30,2C,32,34,2C,32,35,2C,32,35,2C,32,39,2C,31,30,2C,31,2C,30,2C,30,2E,30,30,30,30,30,30,2C,32,2C,30,2E,30,30,30,30,30,30,2C,32,2C,39,37,30,34,2E,31,38,39,38,2C,4E,2C,31,35,31,35,37,2E,33,33,37,38,2C,57,2C,32,30,32,33,31,30,32,38,30,38,32,37,35,34,2E,30,30,30,2C,2B,30,2C,30,30,30,30,2C,66,36,32,31,30,36,65,7C,30,30,30,33,7C,30,30,30,37,34,34,32,30,7C,65,31,32,33,30,30,30,30,2C,30,30,30,37,34,34,32,30,7C,65,31,32,33,30,30,30,30,2C,30,30,30,37,34,34,32,31,7C,65,31,32,33,30,30,30,30,2C,30,30,30,37,34,37,65,66,7C,65,31,32,33,30,30,30,30,2C,30,30,30,37,34,34,34,34,7C,65,31,32,33,30,30,30,30,2C,30,30,30,31,65,66,35,35,7C,39,38,66,30,2C,31,38,2C,5F,5F,5F,30,2C,3C,31,30,30,32,30,36,32,31,32,33,30,35,30,30,3E,0D,0A
        /// 1,404,____84,00_1,005e,19f1_32849401,Docomo,0,217,28,29,26,26,21,29,27,27,20,24,25,25,29,10,1,0,0.000000,2,0.000000,2,9704.1898,N,15157.3378,W,20231028082754.000,+0,0000,f62106e|0003|00074420|e123000 0,00074420|e123000 0,00074421|e123000 0,00074ef|e123000 0,00074444|e123000 0,0001ef55|98f0 0,18,___0,<1002062123050
        /// +RESP:GTBSI,040401,041675856121777,,0,0,1,1,36.9,0,0,0.0,-121.800309,37.353720,20181231072106,0309,0410,4120,97CA,015D,00010000,20181231172106,0EE3$
        /// +RESP:GTLBC,040401,041674563855354,,0,4,1,0,45,0,0,70633553.9,-63888239.9,20181231070441,0309,0410,4120,97CA,0E,0000E9A3$
        /// +RESP:GTLBC,040401,041674563855354,,0,4,1,0,10,0,0,70633489.3,-63889648.7,20181231070339,0309,0410,4120,97CA,0E,0000E969$
        /// +ACK:GTBSI,040401,041674563855743,,0,0,1,1,100,0,0,0.0,-121.756393,37.366353,20181231070205,0309,0410,4120,97CA,0168,00000BB8,20181231170205,0E73$
        /// +ACK:GTBSI,040401,041674563855607,,0,0,1,1,84,0,0,-121.789978,37.352888,20181231070729,0309,0410,4120,97CA,013C,00013EF0,20181231170206,0E6F$
        /// UD - normal location
        /// UD2 - location after blind spot
        /// AL - alarm message
        /// 
        /// GFENTERA "Geofence Entered Report by Address"
        /// GFEXITA "Geofence Exit Report by Address"
        /// 
        /// 
        /// +RESP:GTBSI,040502,865068030613965,A0BU,0,2,1,1,0,0,48,0,0.0,-121.724290,37.364494,20191009123954,0302,0410,ab1f,FECE,00,00000ba7,20191009193955,0E45$
        /// </summary>
        /// <param name="args"> TMClientReceivedData</param>
        /// <returns>list of QueclinkReceivedData transactions</returns>
        public static List<QueclinkReceivedData> NormalizeData(TMClientReceivedData args)
        {
            // Each frame, including an unterminated tail, becomes its own object sharing
            // args.Client. Empty data gives an empty list. Example: "+A$+B$\r\n" gives "+A$",
            // "+B$" and "\r\n".
            List<byte[]> multipleMessages = splitMultipleMessages(args.Data);

            List<QueclinkReceivedData> messages = new List<QueclinkReceivedData>();
            foreach (byte[] message in multipleMessages)
            {
                QueclinkReceivedData obj = new QueclinkReceivedData(args.Client, message);
                messages.Add(obj);
            }
               

            return messages;


        }

        /// <summary>
        /// A stream read can carry several '$'-terminated messages back to back.
        /// Splits the data into one frame per message, each closed at '$'.
        /// </summary>
        private static List<byte[]> splitMultipleMessages(byte[] data)
        {
            List<byte[]> list = new List<byte[]>();

            List<byte> accumulator = null;
            for (int i = 0; i < data.Length; i++)
            {
                // Created lazily so that data ending exactly on '$' leaves accumulator null, and
                // no empty frame is added.
                if (accumulator == null)
                    accumulator = new List<byte>();

                byte b = data[i];
                accumulator.Add(b);

                if (b == 0x24) // '$'
                {
                    // The '$' stays in the frame, which IsValid and GetSack depend on.
                    list.Add(accumulator.ToArray());
                    accumulator = null;
                }
            }

            // a message with no terminator comes out whole rather than lost
            if (accumulator != null)
            {
                list.Add(accumulator.ToArray());
                accumulator = null;
            }

            return list;
        }


        /// <summary>
        /// Builds a new buffer of extra followed by the old bytes; the old array is left as it was.
        /// Example: extra "+RE" and data "SP,1$" give "+RESP,1$". A null extra throws.
        /// </summary>
        public void Prepend(byte[] extra)
        {
            byte[] oldData = _data;

            int totalLen = oldData.Length + extra.Length;
            _data = new byte[totalLen];

            Buffer.BlockCopy(extra, 0, _data, 0, extra.Length);
            Buffer.BlockCopy(oldData, 0, _data, extra.Length, oldData.Length);
        }



        static readonly Regex _rgxTerminator = new Regex(PATTERN_TERMINATOR, RegexOptions.Compiled);
        /// <summary>
        /// ^\+.*\$$
        /// 
        /// \+ - starts with a plus sign
        /// $ - ends with a dollar sign
        /// </summary>
        const string PATTERN_TERMINATOR = @"^\+.*\$$";

        static readonly Regex _rgxSackExtract = new Regex(PATTERN_SACK_EXTRACT, RegexOptions.Compiled);
        /// <summary>
        /// SACK extraction pattern
        /// </summary>
        const string PATTERN_SACK_EXTRACT = @"^\+(ACK|RESP|BUFF):.*,(?<CountNumber>.{4})\$$*";

        /// <summary>
        /// Checks if the message is valid by verifying the leading and trailing characters.
        /// </summary>
        public bool IsValid
        {
            get
            {
                // Needs '+' as the first character and '$' as the last, so a tail frame such as
                // "\r\n" fails.
                return _rgxTerminator.Match(ToASCII()).Success;
            }
        }

        /// <summary>
        /// Gets the SACK for this received message
        /// </summary>
        /// <returns>SACK as string</returns>
        public string GetSack() {
            
            string tmp = ToASCII();

            // CountNumber is the last four characters before the closing '$', after a comma.
            // Example: "+ACK:GTBSI,...,0E73$" gives "+SACK:0E73$".
            Match m = _rgxSackExtract.Match(tmp);
            if(m.Success) {
                string sackNumber = m.Groups["CountNumber"].ToString();

                string sck = string.Format("+SACK:{0}$", sackNumber);

                return sck;
            }
            // Null for frames that are not +ACK, +RESP or +BUFF, or that lack that field; callers
            // must check before sending.
            return null;
        }

        /// <summary>
        /// Gets the number of commas in the message
        /// </summary>
        public int CountCommas
        {
            get
            {
                // Counts on the ASCII text, where bytes above 0x7F have already become '?'.
                return Helper.countCommas(ToASCII());
            }
        }
    }
}
