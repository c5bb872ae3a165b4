namespace QuariVan
{
    using System.Threading.Tasks;
    using QuariVan.EF;

    /// <summary>
    /// Resolves the position sent in the Nemo startup ACOO aid; null when there is none to send.
    /// </summary>
    public interface INemoGeolocationProvider
    {
        Task<NemoCoordinate> ResolveAsync(Device device);
    }
}
