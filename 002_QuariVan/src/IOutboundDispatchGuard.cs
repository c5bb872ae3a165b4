namespace QuariVan
{
    public interface IOutboundDispatchGuard
    {
        /// <summary>True when the message id was free and is now held by the caller.</summary>
        bool TryClaim(int msgId);

        void Release(int msgId);
    }
}
