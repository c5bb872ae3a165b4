/*
 * Turns one block of received client data into a result of type T.
 */
namespace QuariVan
{
    public interface IProcessor<T>
    {
        T Process(TMClientReceivedData data);
    }
}
