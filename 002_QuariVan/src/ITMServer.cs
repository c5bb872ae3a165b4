namespace QuariVan
{
    /// <summary>
    /// A TCP listener for one device family: raises an event when it starts, when a client
    /// connects, for every chunk a client sends and when a client goes away.
    /// </summary>
    public interface ITMServer
    {
        event OnGprsStarted GprsStarted;
        event OnGprsClientConnectionAccepted GprsClientConnectionAccepted;
        event OnGprsClientReceivedData GprsClientReceivedData;
        event OnGprsClientDisconnected GprsClientDisconnected;

        void Start();
        void Stop();
    }
}
