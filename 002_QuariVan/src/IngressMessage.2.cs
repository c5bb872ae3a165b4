namespace QuariVan
{
    /// <summary>
    /// Common parent for the ingress message types that flow through
    /// <see cref="IIngressQueue{T}"/>. Exposes the shared wire-side fields.
    /// </summary>
    public abstract class IngressMessage
    {
        public byte[] Data { get; set; }
        public string RemoteEndPoint { get; set; }
        public string DataString { get; set; }

        protected IngressMessage()
        {
        }

        protected IngressMessage(byte[] data, string remoteEndPoint, string dataString)
        {
            Data = data;
            RemoteEndPoint = remoteEndPoint;
            DataString = dataString;
        }
    }
}
