namespace QuariVan
{
    using System.Threading.Tasks;
    using QuariVan.EF;

    /// <summary>
    /// Sends the Nemo startup aids (TIME, ATIM, ACOO) over the connection the packet came in on.
    /// </summary>
    public interface INemoAidService
    {
        Task ProvideStartupAidAsync(Device device, FCTTMReceivedData received);
    }
}
