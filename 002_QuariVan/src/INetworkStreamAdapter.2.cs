/*
 * Declares a write and a read on a byte buffer slice, each given an offset and size.
 */
namespace QuariVan {
    public interface INetworkStreamAdapter {
        void Write(byte[] buffer, int offset, int size);
        int Read(byte[] buffer, int offset, int size);
    }
}
