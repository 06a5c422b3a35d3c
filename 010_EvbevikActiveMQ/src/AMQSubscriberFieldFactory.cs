/*
 * Lists ten subscriber columns, each a PropertyField read by name, and shows all of them by
 * default. Both properties build a fresh array of new field objects on every access, so nothing is
 * shared between calls.
 */
using System.Collections.Generic;
using Evbevik.Common;
using Evbevik.Common.Utils;

namespace Evbevik.ActiveMQ
{
    public class AMQSubscriberFieldFactory : IDisplayableFieldsFactory
    {
        public DisplayableField[] AllAvailableFields => new DisplayableField[]
        {
            new PropertyField("ClientId", "Client ID", typeof(string)),
            new PropertyField("SubscriptionName", "Subscription name", typeof(string)),
            new PropertyField("DestinationName", "Destination", typeof(string)),
            new PropertyField("Selector", "Selector", typeof(string)),
            new PropertyField("Active", "Active", typeof(string)),
            new PropertyField("Network", "Network", typeof(string)),
            new PropertyField("PendingQueueSize", "Pending Queue Size", typeof(int)),
            new PropertyField("EnqueueCounter", "Enqueued", typeof(int)),
            new PropertyField("DequeueCounter", "Dequeued", typeof(int)),
            new PropertyField("PrefetchSize", "Prefetch", typeof(int))
        };

        /// <summary>
        /// Evaluates AllAvailableFields again, so the result is a separate array with separate
        /// field objects for all ten columns.
        /// </summary>
        public DisplayableField[] DefaultFields => AllAvailableFields;
    }
}
