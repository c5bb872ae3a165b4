/*
 * Turns raw sensor byte arrays into unsigned integers, reversing multi-byte fields before reading
 * them, and into VIN text.
 */
using System;
using System.Text;

namespace QuariVan
{
    public partial class CanbusKD031DataConverter
    {
        public static UInt32 GetValue(byte[] bytes, int offset, int length)
        {            
            // Stays 0 when length is zero or negative.
            UInt32 res = 0;
            if (length == 1) 
            {
                res = bytes[offset];
            }
            else if (length> 1) 
            {
                byte[] newBytes = new byte[length];
                int j = 0;
                //代表字节值的byte数组顺序是和传感器传输的顺序相反。因此，需要将nweBytes中的值反向赋值。
                for(int i=length-1;i>=0;i--)
                {
                    newBytes[j] = bytes[offset + i];
                    j++;
                }
                // Only four-byte fields are read as 32-bit; other lengths above one use the first
                // two reversed bytes.
                if (length == 4) 
                {
                    res = BitConverter.ToUInt32(newBytes, 0);
                }
                else
                {                    
                    // Example: bytes 12 34 become 34 12, read as 0x1234 on little-endian machines.
                    res =BitConverter.ToUInt16(newBytes, 0);
                }
            }

            return res;
        }

        public static string GetVIN(byte[] bytes)
        {
            // Decodes the whole array through enc8, with no offset or trimming.
            return enc8.GetString(bytes);
        }
    }
}
