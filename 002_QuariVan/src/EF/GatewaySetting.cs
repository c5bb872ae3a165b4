/*
 * Maps a key/value row of the gateway_settings table, with the key string as primary key.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EF
{
    [Table("gateway_settings")]
    public class GatewaySetting
    {
        [Key]
        public string key { get; set; }
        public string value { get; set; }
    }
}
