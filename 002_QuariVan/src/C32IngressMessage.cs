namespace QuariVan
{
    /// <summary>
    /// C32 ingress payload: the raw packet together with the device IMEI.
    /// </summary>
    public sealed class C32IngressMessage : IngressMessage
    {
        /// <summary>
        /// The IMEI the service also uses as the enqueue key.
        /// </summary>
        public string Imei { get; set; }

        public C32IngressMessage()
        {
        }

        public C32IngressMessage(byte[] data, string imei, string remoteEndPoint,
                                 string dataString)
            : base(data, remoteEndPoint, dataString)
        {
            Imei = imei;
        }
    }
}
