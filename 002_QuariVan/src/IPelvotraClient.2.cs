/*
 * Exposes a settable binary-mode flag and a read-only IncompleteDataManager for a client.
 */
namespace QuariVan {
    public interface IPelvotraClient {
        bool IsBinaryMode { get; set; }
        IncompleteDataManager IncompleteData { get; }
    }
}
