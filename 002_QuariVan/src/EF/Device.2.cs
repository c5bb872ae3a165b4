/*
 * Maps a Device row, a unit identified by IMEI with vehicle, firmware and account details, and
 * derives an IMEI suffix and loads its control settings.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

using QuariVan.EF;

namespace QuariVan.EF
{
    [Table("Device")]
    public class Device
    {
        public int ID { get; set; }
        public string IMEI { get; set; }
        public int? Group_ID { get; set; }

        public string Name { get; set; }
        public string Password { get; set; }
        public string Mobile_No { get; set; }
    
        public string Firmware { get; set; }

        public string LD_Name { get; set; }
        public string LD_Version { get; set; }
        public string LF_Name { get; set; }
        public string LF_Version { get; set; }
        public DateTime DateTimeCreated { get; set; }
        public DateTime DateTimeLastModified { get; set; }
        
        public bool? Enabled { get; set; }
        public bool? Flag { get; set; }

        public int? CommMedium { get; set; }
        public int? DeviceType { get; set; }
        public int? Account_ID { get; set; }
        public string TimeZone { get; set; }

        public string protocol { get; set; }
        public string vehicle_identification_number { get; set; }
        public string vehicle_brand { get; set; }
        public string vehicle_model { get; set; }

        public string undefined_data_supported_mask_bytes { get; set; }
        public string undefined_brand_model_bytes { get; set; }


        /// <summary>
        /// Not stored in the table; it lives only on the in-memory object.
        /// </summary>
        [NotMapped]
        public bool IsNew { get; set; }

        /// <summary>
        /// Takes the last eight characters and left-pads shorter IMEIs with zeros:
        /// "123456789012345" gives "89012345" and "12345" gives "00012345". A null IMEI throws.
        /// </summary>
        public string GetIMEILast8()
        {
            var offset = Math.Max(0, this.IMEI.Length - 8);
            var last8 = this.IMEI.Substring(offset);
            return last8.PadLeft(8, '0');
        }

        public ControlCenter GetControlCenter()
        {
            // Uses the parameterless context, so CoreContext.Config must already be set; the
            // context is disposed before the caller gets the result.
            using (var context = new CoreContext())
            {
                // Every row for this device is loaded before the first is taken; null comes back
                // when the device has none.
                return context.ControlCenters.Cast<ControlCenter>()
                    .Where(c => c.device_id == this.ID)
                    .ToList()
                    .FirstOrDefault();
            }
        }
    } // public class Device
}
