using QuariVan.EF;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace QuariVan
{
    /// <summary>
    /// Holds one Queclink text message; a raw read is turned into one instance per '$'-terminated
    /// message by NormalizeData.
    /// </summary>
    public class QueclinkReceivedData : TMClientReceivedData
    {
        /// <summary>
        /// Matches a whole message that starts with '+' and ends with '$'; IsValid uses it to
        /// reject fragments.
        /// </summary>
        private static readonly Regex _rgxTerminator = new Regex($"^\\+.*\\$$",RegexOptions.Compiled);
        /// <summary>
        /// Captures the last four characters before the final '$' after the last comma of an ACK,
        /// RESP or BUFF message; GetSack echoes them back.
        /// </summary>
        private static readonly Regex _rgxSackExtract = new Regex($"^\\+(ACK|RESP|BUFF):.*,(?<CountNumber>.{{4}})\\$$*",RegexOptions.Compiled);
        private const string PATTERN_TERMINATOR = $"^\\+.*\\$$";
        private const string PATTERN_SACK_EXTRACT = $"^\\+(ACK|RESP|BUFF):.*,(?<CountNumber>.{{4}})\\$$*";
        
        public QueclinkReceivedData(ITMClient client, byte[] data) : base(client, data)
        {
        }

        public QueclinkReceivedData(TMClientReceivedData tmClientReceivedData) : base(tmClientReceivedData)
        {
        }

        /// <summary>
        /// Returns one instance per message found in args.Data, in arrival order, all sharing the
        /// same client; an empty buffer gives an empty list.
        /// </summary>
        public static List<QueclinkReceivedData> NormalizeData(TMClientReceivedData args)
        {
            var dataList = splitMultipleMessages(args.Data);

            var bufferList = new List<QueclinkReceivedData>();

            foreach (var d in dataList)
            {
                var dataInstance = new QueclinkReceivedData(args.Client, d);
                bufferList.Add(dataInstance);
            }


            return bufferList;
        }

        /**
         * Split multiple messages into separate lists of bytes.
         */
        private static List<byte[]> splitMultipleMessages(byte[] data)
        {
            // Each '$' closes the current message and is kept as its last byte, so "+A$+B$"
            // becomes "+A$" and "+B$".
            var data2 = new List<byte[]>();
            List<byte> tempList = null;
            for (var i = 0; i < data.Length; i++)
            {
                // A new list is started only when a byte arrives, so a trailing '$' leaves no
                // empty message behind.
                if (tempList == null) tempList = new List<byte>();
                var term = data[i];
                tempList.Add(term);

                if (term == '$')
                {
                    data2.Add(tempList.ToArray());
                    tempList = null;
                }
            }

            /*
             * If the loop didn't find a terminator character in time,
             * then we need to add the remaining contents.
             * 
             * Example, terminator missing:
             * +ACK:GTHBD,640200,860350025216054,,20231122140004,3055$+ACK:GTHBD,640200,860350025216054,,20231122150005,305

             * Another reason why this might happn is that in the UDP datagram,
             * multiple records where separated by an extra '0x0A' character.
             *
             * Example,loop quit because we ran out of bytes to process
             * [86 03 50 02 54 93 30 8A 0A 0D 35 +ACK:GTHBD,640200,860350025216054,,20231122150505,3056$+SACK:3055$]
             * Note that the one and only terminator character is followed TWICE by 0x0A0D.
             * 
             */
            if (tempList != null)
            {
                // Trailing bytes with no '$' still become a message; IsValid is false for it, so
                // callers can tell it apart or join it with Prepend.
                data2.Add(tempList.ToArray());
                tempList = null;
            }

            return data2;
        }

        /// <summary>
        /// Puts extra in front of the current bytes, for example to join a carried-over fragment
        /// with the next read; the old array is replaced, not changed.
        /// </summary>
        public void Prepend(byte[] extra)
        {
            var originalData = _data;
            var totalLength = originalData.Length + extra.Length;

            _data = new byte[totalLength];
            Buffer.BlockCopy(extra, 0, _data, 0, extra.Length);
            Buffer.BlockCopy(originalData, 0, _data, extra.Length, originalData.Length);
        }

        public bool IsValid => _rgxTerminator.Match(ToASCII()).Success;

        /// <summary>
        /// Builds the receipt reply, for example "+ACK:...,3055$" gives "+SACK:3055$"; null when
        /// the message is not ACK, RESP or BUFF or does not match.
        /// </summary>
        public string? GetSack()
        {
            var ascii = ToASCII();
            var matches = _rgxSackExtract.Match(ascii);
            if (matches.Success)
            {
                var countNumber = matches.Groups["CountNumber"].ToString();
                return $"+SACK:{countNumber}$";
            }

            return null;
        }

        public int CountCommas => Helper.countCommas(ToASCII());
    }
}
