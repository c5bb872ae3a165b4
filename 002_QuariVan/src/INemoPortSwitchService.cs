namespace QuariVan
{
    using QuariVan.EF;

    /// <summary>
    /// Moves a Nemo that reports on the shared FCTTM port over to the Nemo port.
    /// </summary>
    public interface INemoPortSwitchService
    {
        void CheckAndSwitch(Device device, FCTTMReceivedData received);
    }
}
