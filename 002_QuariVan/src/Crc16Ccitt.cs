/*
 * Computes a 16-bit CRC with polynomial 0x1021 (4129), most significant bit first and without a
 * final XOR, using a 256-entry lookup table filled in the constructor.
 */
using System;

namespace QuariVan
{
    public class Crc16Ccitt
    {
        ushort[] table = new ushort[256];

        const ushort poly = 4129;

        ushort initialValue = 0;

        public ushort ComputeChecksum(byte[] bytes)
        {
            ushort crc = this.initialValue;
            for (int i = 0; i < bytes.Length; ++i)
            {
                // Shifts the register one byte left and XORs in the table entry indexed by the
                // register's high byte XOR the input byte.
                crc = (ushort)((crc << 8) ^ table[((crc >> 8) ^ (0xff & bytes[i]))]);
            }
            return crc;
        }

        public byte[] ComputeChecksumBytes(byte[] bytes)
        {
            ushort crc = ComputeChecksum(bytes);
            // BitConverter emits the two bytes in the platform's byte order.
            return BitConverter.GetBytes(crc);
        }

        public Crc16Ccitt(InitialCrcValue initialValue)
        {
            ushort temp, a;
            this.initialValue = (ushort)initialValue;
            for (int i = 0; i < this.table.Length; ++i)
            {
                temp = 0;
                a = (ushort)(i << 8);
                for (int j = 0; j < 8; ++j)
                {
                    // Each entry is the register after shifting byte i through eight polynomial
                    // division steps from a zero start.
                    if (((temp ^ a) & 0x8000) != 0)
                    {
                        temp = (ushort)((temp << 1) ^ poly);
                    }
                    else
                    {
                        temp <<= 1;
                    }
                    a <<= 1;
                }
                table[i] = temp;
            }
        }
    }
}
