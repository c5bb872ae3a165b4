
namespace QuariVan
{
    public partial class CanbusKD031DataConverter
    {
    }
}
