namespace QuariVan
{
    /// <summary>
    /// Broker queue keys shared by the ingress pod (RoutingLink) and a target's tm-api pods
    /// (RoutingBridgeService), one of each per routing target, as "&lt;kind&gt;.&lt;target&gt;".
    /// </summary>
    public static class RoutingQueues
    {
        /// <summary>Connection events of the devices that belong to the target.</summary>
        public static string Connection(string target)
        {
            return "RoutingConnection." + target;
        }

        /// <summary>Commands the target relays to the ingress for its connected devices.</summary>
        public static string Outbound(string target)
        {
            return "RoutingOutbound." + target;
        }

        /// <summary>Commands the ingress has sent, going back to the target.</summary>
        public static string OutboundResult(string target)
        {
            return "RoutingOutboundResult." + target;
        }
    }
}
