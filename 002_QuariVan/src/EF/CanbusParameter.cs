/*
 * Maps one row of the canbus_parameters table, a named CAN bus quantity with its class id, unit
 * symbol and timestamps, and offers a copy helper.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EF
{
    [Table("canbus_parameters")]
    public class CanbusParameter
    {
        public int id { get; set; }
        public string name { get; set; }
        public int class_id { get; set; }

        public string unit_symbol { get; set; }
        public string undefined_bytes {get; set; }

        public DateTime? created_at { get; set; }
        public DateTime? updated_at { get; set; }


        /// <summary>
        /// Copies every column except id and undefined_bytes; id keeps its default of 0.
        /// </summary>
        public CanbusParameter Clone() {
            return new CanbusParameter
            {
                name = name,
                class_id = class_id,
                unit_symbol = unit_symbol,
                created_at = created_at,
                updated_at = updated_at
            };
        }
    
    }
}
