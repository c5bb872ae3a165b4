/*
 * Entity for the UserGroup table, holding a numeric key and a description for each user group.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EF
{
    [Table("UserGroup")]
    public class UserGroup
    {
        [Key]
        public int User_Group_ID { get; set; }
        public string User_Group_Desc { get; set; }
    }
}
