/*
 * Maps a row of the Device table and adds two helpers. One derives an eight-character tail of the
 * IMEI. The other looks up the control center linked to this device through its own short-lived
 * database context. IsNew is kept only in memory and is not mapped to a column.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace QuariVan.EF
{
    [Table("Device")]
    public class Device
    {
        public int ID { get; set; }
        public string IMEI { get; set; }
        public Nullable<int> Group_ID { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public string Mobile_No { get; set; }
        public string Firmware { get; set; }
        public string LD_Name { get; set; }
        public string LD_Version { get; set; }
        public string LF_Name { get; set; }
        public string LF_Version { get; set; }
        public System.DateTime DateTimeCreated { get; set; }
        public System.DateTime DateTimeLastModified { get; set; }
        public Nullable<bool> Enabled { get; set; }
        public Nullable<bool> Flag { get; set; }
        public Nullable<int> CommMedium { get; set; }
        public Nullable<int> DeviceType { get; set; }
        public Nullable<int> Account_ID { get; set; }
        public string TimeZone { get; set; }
        public string protocol { get; set; }
        public string vehicle_identification_number { get; set; }
        public string vehicle_brand { get; set; }
        public string vehicle_model { get; set; }
        public string undefined_data_supported_mask_bytes { get; set; }
        public string undefined_brand_model_bytes { get; set; }

        [NotMapped]
        public bool IsNew { get; set; }
        #region Methods

        /// <summary>
        /// Returns the last eight IMEI characters, padded on the left with zeros when the IMEI is
        /// shorter: "123456789012345" gives "89012345", and "12345" gives "00012345". IMEI must not
        /// be null.
        /// </summary>
        public string GetIMEILast8()
        {
            int start = Math.Max(0, IMEI.Length - 8);
            return IMEI.Substring(start).PadLeft(8, '0'); // Left pad to be safe
        }
        public ControlCenter GetControlCenter()
        {
            // Opens and disposes a fresh context on each call, so the row is read from the
            // database every time. The result is null when no ControlCenter has a device_id equal
            // to this device's ID.
            using (var db = new EF.CoreContext())
                return db.ControlCenters.Cast<ControlCenter>().Where(c => c.device_id == this.ID).ToList().FirstOrDefault();
        }
        #endregion
    }
}
