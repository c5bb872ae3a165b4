/*
 * Byte-stuffs and unstuffs frames that are bounded by 0x7E. Inside the frame, 0x7D becomes 7D 01
 * and 0x7E becomes 7D 02, while a 0x7E in the first or last position is kept as a delimiter.
 * Escape and Unescape each run their matching Should check first, and when nothing would change
 * they return the same array instead of a new one.
 */
using System.Collections.Generic;

namespace QuariVan
{
    public class CanbusKD031EscapeData
    {
        /// <summary>
        /// For example, 7E 01 7E 7D 7E becomes 7E 01 7D 02 7D 01 7E. An empty array is returned
        /// unchanged.
        /// </summary>
        public static byte[] Escape(byte[] bytes)
        {
            if (!ShouldEscape(bytes)) return bytes;

            var res = new List<byte>();

            var len = bytes.Length - 1;
            for (int i = 0; i <= len; i++)
            {
                var item = bytes[i];
                // Only index 0 and the last index count as delimiters, so a 0x7E anywhere else is
                // escaped.
                var isHead = i == 0 && item == 0x7E;
                var isTail = i == len && item == 0x7E;
                if (isHead || isTail)
                {
                    res.Add(item);
                    continue;
                }

                if (item == 0x7D) res.AddRange(new byte[] { 0x7D, 0x01 });
                else if (item == 0x7E) res.AddRange(new byte[] { 0x7D, 0x02 });
                else res.Add(item);
            }
            return res.ToArray();
        }

        /// <summary>
        /// Reports whether any byte other than the boundary delimiters is 0x7D or 0x7E.
        /// </summary>
        public static bool ShouldEscape(byte[] bytes)
        {
            var len = bytes.Length - 1;
            for (int i = 0; i <= len; i++)
            {
                var item = bytes[i];
                var isHead = i == 0 && item == 0x7E;
                var isTail = i == len && item == 0x7E;
                if (isHead || isTail) continue;

                bool n1 = item == 0x7E;
                bool n2 = item == 0x7D;
                if (n1 || n2) return true;
            }
            return false;
        }

        public static byte[] Unescape(byte[] bytes)
        {
            if (!ShouldUnescape(bytes)) return bytes;

            var res = new List<byte>();

            var len = bytes.Length - 1;
            for (int i = 0; i <= len; i++)
            {
                var item = bytes[i];
                var headChar = i == 0 && item == 0x7E;
                var tailChar = i == len && item == 0x7E;
                if (headChar || tailChar)
                {
                    res.Add(item);
                    continue;
                }

                // A last byte that is not 0x7E has no next byte to pair with, so it is copied as
                // is; this also keeps the lookahead below inside the array.
                if (i == len)
                {
                    res.Add(item);
                    break;
                }
                var nextItem = bytes[i + 1];
                bool n1 = item == 0x7D && nextItem == 0x02;
                bool n2 = item == 0x7D && nextItem == 0x01;
                if (n1)
                {
                    res.Add(0x7E);
                    // Skips the 01 or 02 that was just consumed as part of the pair.
                    i++;
                }
                else if (n2)
                {
                    res.Add(0x7D);
                    i++;
                }
                else
                {
                    // A 0x7D followed by any byte other than 01 or 02 is kept untouched.
                    res.Add(item);
                }
            }
            return res.ToArray();
        }

        public static bool ShouldUnescape(byte[] bytes)
        {
            var len = bytes.Length - 1;
            for (int i = 0; i <= len; i++)
            {
                var item = bytes[i];
                var isHead = i == 0 && item == 0x7E;
                var isTail = i == len && item == 0x7E;
                if (isHead || isTail) continue;

                if (i == len) break;
                var nextItem = bytes[i + 1];
                bool n1 = item == 0x7D && nextItem == 0x02;
                bool n2 = item == 0x7D && nextItem == 0x01;
                if (n1 || n2) return true;
            }
            return false;
        }
    }
}
