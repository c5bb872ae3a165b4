/*
 * Declares a handler signature that carries only the sender object, with no arguments.
 */
namespace QuariVan {
    public delegate void OnGprsStarted(object sender);
}
