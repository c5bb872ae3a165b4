namespace QuariVan
{
    public class G900LSConstants
    {
        /// <summary>
        /// CRC-ITU of the bytes from the length byte to the serial, high byte first.
        /// </summary>
        public static byte[] GetCRCAsByteArray(byte[] bytes)
        {
            return CRCHelper.GetCRCAsByteArray(bytes);
        }
    }
}
