/*
 * Maps gateway_settings, a string key/value table whose primary key is the key column.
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
