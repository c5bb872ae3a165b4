/*
 * Declares the handler signature that receives a sender and TMClientReceivedData arguments.
 */
namespace QuariVan {
    public delegate void OnGprsClientReceivedData(object sender, TMClientReceivedData args);
}
