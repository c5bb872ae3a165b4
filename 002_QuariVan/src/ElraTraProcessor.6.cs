namespace QuariVan
{
    public partial class ElraTraProcessor : TMProcessor
    {
    }
}
