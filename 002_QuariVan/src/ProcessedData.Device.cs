/*
 * Exposes the device entity held by processed data as read-only.
 */
namespace QuariVan
{
    public partial class ProcessedData
    {
        protected EF.Device _device;

        public EF.Device Device => _device;

    }
}
