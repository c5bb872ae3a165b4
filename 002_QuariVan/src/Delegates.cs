/*
 * Declares the event signatures for a GPRS server starting, accepting a client, getting data from
 * it, and losing it. Only the received-data event carries a typed TMClientReceivedData payload.
 */
namespace QuariVan
{
    public delegate void OnGprsClientConnectionAccepted(object sender,object args);    
    public delegate void OnGprsClientReceivedData(object sender,TMClientReceivedData args);
    public delegate void OnGprsStarted(object sender);
    public delegate void OnGprsClientDisconnected(object sender,object args);
}
