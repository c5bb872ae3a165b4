namespace QuariVan {
    /// <summary>
    /// CRC algorithm initial value. 
    /// This value is used when calculating the CRC over of
    /// a range of bytes.
    /// </summary>
    public enum InitialCrcValue {
        /// <summary>
        /// Initial crc value of 0.
        /// </summary>
        Zeros = 0x0000,
        /// <summary>
        /// Initial crc value of 0xFFFF.
        /// </summary>
        NonZero1 = 0xffff,
        /// <summary>
        /// Initial crc value of 0x1D0F.
        /// </summary>
        NonZero2 = 0x1D0F
    }
}
