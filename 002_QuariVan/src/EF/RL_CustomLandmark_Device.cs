using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EF
{
    /// <summary>
    /// Links a CustomLandmark (LD_ID) to a Device; the pair is the key (see CoreContext).
    /// </summary>
    [Table("RL_CustomLandmark_Device")]
    public class RL_CustomLandmark_Device
    {
        public int Device_ID { get; set; }
        public int LD_ID { get; set; }
    }
}
