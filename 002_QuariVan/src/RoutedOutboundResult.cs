using System;

namespace QuariVan
{
    /// <summary>
    /// A relayed command that the ingress pod has written to its device, and when.
    /// </summary>
    public class RoutedOutboundResult
    {
        public EF.OutboundSMS Message { get; set; }
        public DateTime SentUtc { get; set; }
    }
}
