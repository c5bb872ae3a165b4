/*
 * Contract for deciding whether received client data is a special command.
 */
namespace QuariVan
{
    public interface ISpecialServerDataCommands
    {
        bool Check(TMClientReceivedData tmClient);
    }
}
