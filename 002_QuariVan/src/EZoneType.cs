/*
 * Names which zone direction applies: In, Out, or Both, which is zero and so the default value.
 */
namespace QuariVan
{
    public enum EZoneType
    {
        Both = 0,
        In = 1,
        Out = 2
    }
}
