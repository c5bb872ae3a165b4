/*
 * Wraps a Queclink device's received bytes, remote endpoint and text form; both constructors leave
 * everything to the IngressMessage base.
 */
namespace QuariVan
{
    /// <summary>
    /// Ingress message for Queclink devices.
    /// </summary>
    public sealed class QueclinkIngressMessage : IngressMessage
    {
        public QueclinkIngressMessage() : base()
        {
        }

        public QueclinkIngressMessage(byte[] data, string remoteEndPoint, string dataString) : base(data, remoteEndPoint, dataString)
        {
        }
    }
}
