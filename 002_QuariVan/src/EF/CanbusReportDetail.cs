/*
 * Maps one canbus_report_details row, a single numeric reading that points at its report and its
 * parameter by plain id columns, with no navigation properties.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EF
{
    [Table("canbus_report_details")]
    public class CanbusReportDetail
    {
        public int id { get; set; }
        public double canbus_value { get; set; }

        public long canbus_report_id { get; set; }
        public int canbus_parameter_id { get; set; }

        public int? device_id { get; set; }
        public DateTime? report_date { get; set; }

        /// <summary>
        /// Copies every column but id, which stays 0; the copy still points at the same report,
        /// parameter and device.
        /// </summary>
        public CanbusReportDetail Clone() {
            return new CanbusReportDetail
            {
                canbus_value = canbus_value,
                canbus_report_id = canbus_report_id,
                canbus_parameter_id = canbus_parameter_id,
                device_id = device_id,
                report_date = report_date
            };
        }
    }
}
