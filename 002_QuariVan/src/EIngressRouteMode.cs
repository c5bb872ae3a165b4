/*
 * Names three ingress routing modes; All is zero and so the default value.
 */
namespace QuariVan
{
    public enum EIngressRouteMode
    {
        All = 0,
        DeviceExists = 1,
        Fallback = 2
    }
}
