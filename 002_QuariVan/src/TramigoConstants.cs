/*
 * Holds a shared string constant naming the status info subtype.
 */
namespace QuariVan
{
    public class TramigoConstants
    {
        public const string INFO_SUBTYPE_STATUS = "Status";
    }
}
