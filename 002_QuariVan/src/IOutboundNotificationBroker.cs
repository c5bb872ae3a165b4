/*
 * Subscribes a callback to pending-message notifications on a named queue and reports whether the
 * broker is enabled.
 */
using System;

namespace QuariVan
{
    public interface IOutboundNotificationBroker
    {
        bool Enabled { get; }

        void Subscribe(string queueName, Action<OutboundMessagePendingNotification> onPending);
    }
}
