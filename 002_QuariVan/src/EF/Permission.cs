using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EF
{
    /// <summary>
    /// Access to one object; Access_Type says what Access_Value names (EPermissionTypes).
    /// </summary>
    [Table("Permission")]
    public class Permission
    {
        [Key]
        public int Access_ID { get; set; }
        public Nullable<int> Access_Type { get; set; }
        public string Access_Value { get; set; }
    }
}
