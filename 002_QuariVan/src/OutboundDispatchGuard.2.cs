using System.Collections.Concurrent;

namespace QuariVan
{
    /// <summary>
    /// Process-wide registry of outbound message IDs currently in dispatch (race guard).
    /// Claim before send and release after; blocks duplicate delivery when the query path and
    /// notification-subscriber path overlap on the same message.
    /// </summary>
    public class OutboundDispatchGuard : IOutboundDispatchGuard
    {
        /// <summary>
        /// Only the keys matter; the bool value is never read.
        /// </summary>
        private readonly ConcurrentDictionary<int, bool> _inFlight = new ConcurrentDictionary<int, bool>();

        public bool TryClaim(int msgId)
        {
            // Fails if the ID is already claimed, so only one caller dispatches a given message at
            // a time.
            return _inFlight.TryAdd(msgId, true);
        }

        public void Release(int msgId)
        {
            bool ignored;
            // Releasing an unclaimed ID does nothing.
            _inFlight.TryRemove(msgId, out ignored);
        }
    }
}
