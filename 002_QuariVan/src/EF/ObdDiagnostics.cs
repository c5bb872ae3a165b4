/*
 * Entity Framework mapping of the ObdDiagnostics table. Each row holds the OBD readings of one
 * device, the row timestamps and, when known, the report the readings came with. Every reading is
 * nullable, so a value the device didn't send stays null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EF
{
    /// <summary>
    /// OBD readings of one device report. id is the explicit key.
    /// </summary>
    [Table("ObdDiagnostics")]
    public class ObdDiagnostics
    {
        [Key]
        public int id { get; set; }
        public DateTime created_at { get; set; }
        public DateTime updated_at { get; set; }
        /// <summary>
        /// device_id is required, but report_id may be null, so a row can exist without a linked
        /// report.
        /// </summary>
        public int device_id { get; set; }
        public long? report_id { get; set; }
        public string vin { get; set; }
        public int? course_status { get; set; }
        public int? speed { get; set; }
        public int? direction { get; set; }
        public int? gps_satellite_quantity { get; set; }
        public int? gsm_signal { get; set; }
        public int? mileage { get; set; }
        /// <summary>
        /// Readings that can carry fractions are float; counts and whole-number readings are int.
        /// </summary>
        public float? calculated_load { get; set; }
        public int? coolant_temperature { get; set; }
        public float? engine_speed { get; set; }
        public int? obd_vehicle_speed { get; set; }
        public int? ignition_advance_angle { get; set; }
        public int? manifold_absolute_pressure { get; set; }
        public float? control_module_voltage { get; set; }
        public int? inlet_temperature { get; set; }
        public float? air_mass_flow { get; set; }
        public float? throttle_position { get; set; }
        public float? throttle_absolute_position { get; set; }
        public float? air_fuel_ratio_coefficient { get; set; }
        public float? fuel_pressure { get; set; }
        public float? remaining_fuel_percentage { get; set; }
        public float? remaining_fuel_liters { get; set; }
        public float? fuel_consumption { get; set; }
    }
}
