/*
 * Decodes one vehicle-data field of a KD031 CAN bus payload: the field's bytes are copied out of
 * the payload at the given offset, then the dynamic detail object gets a description and value
 * chosen by VehicleDataID. ID 1 is read by GetVIN, while IDs 2, 3 and any other ID become a hex
 * string. The caller must set VehicleDataID and VehicleDataLength first.
 */
using System;
using System.Text;

namespace QuariVan
{
    public partial class CanbusKD031DataConverter
    {

        private static Encoding enc8 = Encoding.UTF8;

        /// <summary>
        /// Method to process Canbus KD031 Vehicle Data bytes.
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="offset"></param>
        /// <param name="vehicleDataDetail"></param>
        public static void ComputeVehicleData(byte[] bytes, int offset, dynamic vehicleDataDetail)
        {
            //Copy vehicle data bytes to buffer
            int length = vehicleDataDetail.VehicleDataLength;
            // Comparing length with bytes.Length - offset avoids overflowing offset + length; e.g.
            // 20 bytes, offset 15, length 6 throws, since 6 > 5.
            if (offset < 0 || offset > bytes.Length || length < 0 || length > bytes.Length - offset)
            {
                throw new ArgumentOutOfRangeException(nameof(vehicleDataDetail), "Vehicle data length exceeds the available bytes.");
            }
            byte[] B = new byte[length];
            // The copy starts at index 0, so the decoders see only this field.
            Buffer.BlockCopy(bytes, offset, B, 0, length);

            //VIN
            if (vehicleDataDetail.VehicleDataID == 1)
            {
                vehicleDataDetail.VehicleDataDescription = "VIN";
                vehicleDataDetail.VehicleDataValue = GetVIN(B);
            }
            //Data Supported Mask
            else if (vehicleDataDetail.VehicleDataID == 2)
            {
                vehicleDataDetail.VehicleDataDescription = "Data Supported Mask";
                vehicleDataDetail.VehicleDataValue = Helper.BytesToHex(B);
            }
            //Vehicle Brand and Model
            else if (vehicleDataDetail.VehicleDataID == 3)
            {
                vehicleDataDetail.VehicleDataDescription = "Vehicle Brand and Model";
                vehicleDataDetail.VehicleDataValue = Helper.BytesToHex(B);
            }
            else
            {
                // Unknown IDs are kept as hex rather than rejected.
                vehicleDataDetail.VehicleDataDescription = "Undefined";
                vehicleDataDetail.VehicleDataValue = Helper.BytesToHex(B);
            }
        }
    }
}
