/*
 * Marks ingress messages as Tramigo ones; both constructors just hand their arguments to
 * IngressMessage.
 */
using QuariVan;

namespace QuariVan
{
    public sealed class TramigoIngressMessage : IngressMessage
    {
        public TramigoIngressMessage() { }

        public TramigoIngressMessage(byte[] data, string remoteEndPoint, string dataString) : base(data, remoteEndPoint, dataString) { }
    }
}
