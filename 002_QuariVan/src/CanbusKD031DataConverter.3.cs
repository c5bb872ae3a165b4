using TMShared;
using TMSharedDLL;

namespace QuariVan
{
    public partial class CanbusKD031DataConverter
    {
    }
}
