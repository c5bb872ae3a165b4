/*
 * Maps a row of the ObdDtc table: details text tied to a device by device_id, keyed by id, with
 * creation and update times.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EF
{
    [Table("ObdDtc")]
    public class ObdDtc
    {
        [Key]
        public int id { get; set; }
        public DateTime created_at { get; set; }
        public DateTime updated_at { get; set; }
        public int device_id { get; set; }
        public string details { get; set; }
    }
}
