using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EF
{
    /// <summary>
    /// Links a Zone to a Device; the pair (ZoneID, DeviceID) is the key.
    /// </summary>
    [Table("RL_Zone_Device")]
    public class RL_Zone_Device
    {
        public int ZoneID { get; set; }
        public int DeviceID { get; set; }
    }
}
