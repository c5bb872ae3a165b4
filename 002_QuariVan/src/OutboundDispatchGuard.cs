using System.Collections.Concurrent;

namespace QuariVan
{
    /// <summary>
    /// In-memory in-flight claim set: a message id is held while its send is running and released
    /// in the caller's finally, so the same message is not sent twice at the same time.
    /// </summary>
    public class OutboundDispatchGuard : IOutboundDispatchGuard
    {
        private readonly ConcurrentDictionary<int, bool> _inFlight = new ConcurrentDictionary<int, bool>();

        /// <inheritdoc/>
        public bool TryClaim(int msgId)
        {
            // Only the first claimant of an ID gets true; later claims fail until Release. The
            // stored value is unused, and only the key matters.
            return _inFlight.TryAdd(msgId, true);
        }

        /// <inheritdoc/>
        public void Release(int msgId)
        {
            bool removed;
            // Releasing an ID that is not claimed does nothing.
            _inFlight.TryRemove(msgId, out removed);
        }
    }
}
