using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EF
{
    /// <summary>
    /// Grants a Permission to a UserGroup; the pair (UserGroup_ID, Access_ID) is the key.
    /// </summary>
    [Table("RL_UserGroup_Permission")]
    public class RL_UserGroup_Permission
    {
        public int UserGroup_ID { get; set; }
        public int Access_ID { get; set; }
        public Nullable<bool> Enabled { get; set; }
    }
}
