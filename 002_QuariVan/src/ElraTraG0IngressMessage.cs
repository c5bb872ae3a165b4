namespace QuariVan
{
    /// <summary>
    /// A single ElraTra G0 frame as it arrives at the wire, ready to be handed
    /// off to the worker for DB writes / MQ publish.
    /// </summary>
    public sealed class ElraTraG0IngressMessage : IngressMessage
    {
        /// <summary>
        /// Parameterless constructor for creating instances without arguments, such as when
        /// deserialising.
        /// </summary>
        public ElraTraG0IngressMessage()
        {
        }

        public ElraTraG0IngressMessage(byte[] data, string remoteEndPoint, string dataString)
            : base(data, remoteEndPoint, dataString)
        {
        }
    }
}
