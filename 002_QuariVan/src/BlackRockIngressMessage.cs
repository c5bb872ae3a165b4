
/*
 * Pairs one received frame with its device key so it can travel from the TCP read path into a
 * keyed queue.
 */
namespace QuariVan
{
    /// <summary>
    /// One received BlackRock frame, queued for asynchronous processing off the TCP read thread.
    /// </summary>
    public sealed class BlackRockIngressMessage : IngressMessage
    {
        /// <summary>The device key the frame maps to.</summary>
        public string Imei { get; set; }

        public BlackRockIngressMessage() { }

        /// <summary>
        /// Raw bytes, endpoint and text go to the base; only the key is set here.
        /// </summary>
        public BlackRockIngressMessage
            (
                byte[] data,
                string imei,
                string remoteEndPoint,
                string dataString
            )
           : base(data, remoteEndPoint, dataString)
        {
            Imei = imei;
        }
    }
}
