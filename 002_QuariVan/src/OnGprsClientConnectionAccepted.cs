/*
 * Declares the handler signature for an accepted connection, with an untyped sender and args.
 */
namespace QuariVan {
    public delegate void OnGprsClientConnectionAccepted(object sender, object args);
}
