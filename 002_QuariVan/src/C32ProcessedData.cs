
/*
 * Carries the header fields of a C32 frame and builds the matching acknowledgement frame from
 * them.
 */
namespace QuariVan
{
    public class C32ProcessedData : ProcessedData
    {
        public int PacketLength;
        public byte ProtocolNumber;
        public ushort InformationSerialNumber;
        public ushort ErrorCheck;

        /// <summary>
        /// Builds 78 78, then 05, the protocol, the serial high byte first and the CRC of those
        /// four bytes high byte first, then 0D 0A, ten bytes in all; the byte order assumes a
        /// little-endian host.
        /// </summary>
        public byte[] GetResponse()
        {
            // build respnse
            List<byte> responseParams = new List<byte>();
            responseParams.Add(C32Constants.ACK_LENGTH_BYTE);
            responseParams.Add(this.ProtocolNumber);

            byte[] bytesInformationSerialNumber = BitConverter.GetBytes(this.InformationSerialNumber);
            Array.Reverse(bytesInformationSerialNumber);
            responseParams.AddRange(bytesInformationSerialNumber); // serial number

            byte[] errorCode = BitConverter.GetBytes(CRCHelper.C32GetCRC16(responseParams.ToArray(), 0, responseParams.Count));
            Array.Reverse(errorCode);
            responseParams.AddRange(errorCode); // error code

            List<byte> responseBytes = new List<byte>();
            responseBytes.AddRange(C32Constants.START_BYTES);
            responseBytes.AddRange(responseParams);
            responseBytes.AddRange(C32Constants.STOP_BYTES);

            return responseBytes.ToArray();
        }
    }
}
