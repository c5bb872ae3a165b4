using QuariVan;

namespace QuariVan
{
    /// <summary>
    /// Adds nothing to IngressMessage; both constructors just hand off to it.
    /// </summary>
    public sealed class PelvotraIngressMessage : IngressMessage
    {
        public PelvotraIngressMessage() { }

        public PelvotraIngressMessage(byte[] data, string remoteEndPoint, string dataString) : base(data, remoteEndPoint, dataString) { }
    }
}
