namespace QuariVan
{
    /// <summary>
    /// Base type for a packet published into an ingress queue: the raw bytes, the
    /// sender's endpoint and a text form of the data.
    /// </summary>
    public abstract class IngressMessage
    {
        /// <summary>
        /// The raw packet bytes. DataString is supplied by the caller and is not derived from them
        /// here.
        /// </summary>
        public byte[] Data
        {
            get;
            set;
        }

        public string RemoteEndPoint
        {
            get;
            set;
        }

        public string DataString
        {
            get;
            set;
        }

        /// <summary>
        /// Lets a derived type be created first and have its properties set afterwards.
        /// </summary>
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
