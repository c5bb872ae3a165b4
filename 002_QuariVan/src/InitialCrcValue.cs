/*
 * Names the starting values for a CRC register: zero, or one of two fixed nonzero values.
 */
namespace QuariVan
{
    public enum InitialCrcValue
    {
        Zeros = 0,
        NonZero1 = 0xffff,
        NonZero2 = 0x1D0F
    }
}
