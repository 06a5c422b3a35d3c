/*
 * Chooses which ASBMessage fields the display layer offers for one queue type, fixed at
 * construction. ASBDeadletter and ASBTransferDeadletter get a list that adds the dead-letter
 * reason and error description. Every other type gets the general list. The default column sets
 * differ for scheduled, dead-letter and all remaining queue types.
 */
using Evbevik.Common;
using Evbevik.Common.Utils;

namespace Evbevik.ASB
{
    public class ASBMessageFieldFactory : IDisplayableFieldsFactory
    {
        /// <summary>
        /// The dead-letter reason and error description are left out here; their getters index
        /// Properties directly and would throw on messages without those keys.
        /// </summary>
        private static readonly DisplayableField[] AllFields = new DisplayableField[]
        {
            ASBMessage.FieldBody,
            ASBMessage.FieldContentType,
            ASBMessage.FieldCorrelationId,
            ASBMessage.FieldDeliveryCount,
            ASBMessage.FieldEnqueuedTimeUTC,
            ASBMessage.FieldExpiresAtUtc,
            ASBMessage.FieldScheduledAtUtc,
            ASBMessage.FieldLabel,
            ASBMessage.FieldId,
            ASBMessage.FieldReplyTo,
            ASBMessage.FieldSequenceNumber,
            ASBMessage.FieldSize,
            ASBMessage.FieldTimeToLive,
            ASBMessage.FieldDestination,
            ASBMessage.FieldState,
            ASBMessage.FieldSessionId,
            ASBMessage.FieldPartitionKey,
            ASBMessage.FieldAllProperties,
            ASBMessage.FieldCustomPropertiesSize,
            ASBMessage.FieldDeadLetterSource,
            new OrderedNumberMessageField()
        };
        /// <summary>
        /// Same fields as the general list plus the two dead-letter fields, with DeadLetterSource
        /// placed after them.
        /// </summary>
        private static readonly DisplayableField[] AllDeadletterFields = new DisplayableField[]
        {
            ASBMessage.FieldBody,
            ASBMessage.FieldContentType,
            ASBMessage.FieldCorrelationId,
            ASBMessage.FieldDeliveryCount,
            ASBMessage.FieldEnqueuedTimeUTC,
            ASBMessage.FieldExpiresAtUtc,
            ASBMessage.FieldScheduledAtUtc,
            ASBMessage.FieldLabel,
            ASBMessage.FieldId,
            ASBMessage.FieldReplyTo,
            ASBMessage.FieldSequenceNumber,
            ASBMessage.FieldSize,
            ASBMessage.FieldTimeToLive,
            ASBMessage.FieldDestination,
            ASBMessage.FieldState,
            ASBMessage.FieldSessionId,
            ASBMessage.FieldPartitionKey,
            ASBMessage.FieldDeadletterReason,
            ASBMessage.FieldDeadletterErrorDescription,
            ASBMessage.FieldDeadLetterSource,
            ASBMessage.FieldAllProperties,
            ASBMessage.FieldCustomPropertiesSize,
            new OrderedNumberMessageField()
        };

        private readonly QueueType queueType;

        public ASBMessageFieldFactory(QueueType queueType)
        {
            this.queueType = queueType;
        }

        public DisplayableField[] AllAvailableFields
        {
            get
            {
                // Both dead-letter kinds share one list.
                if(queueType == QueueType.ASBDeadletter || queueType == QueueType.ASBTransferDeadletter)
                {
                    // This returns the shared static array, so changing an element would affect
                    // every factory instance.
                    return AllDeadletterFields;
                }

                return AllFields;
            }
        }

        public DisplayableField[] DefaultFields
        {
            // Each call builds a new array, so a caller may change it without affecting other
            // callers.
            get
            {
                // Scheduled queues show the scheduled time among the defaults.
                if (queueType == QueueType.ASBScheduled)
                {
                    return new DisplayableField[]
                    {
                        ASBMessage.FieldSequenceNumber,
                        ASBMessage.FieldId,
                        ASBMessage.FieldLabel,
                        ASBMessage.FieldSize,
                        ASBMessage.FieldScheduledAtUtc,
                        ASBMessage.FieldEnqueuedTimeUTC,
                        ASBMessage.FieldDeliveryCount,
                    };
                }

                // Dead-letter queues put the reason first and the error description last.
                if(queueType == QueueType.ASBDeadletter || queueType == QueueType.ASBTransferDeadletter)
                {
                    return new DisplayableField[]
                    {
                        ASBMessage.FieldDeadletterReason,
                        ASBMessage.FieldSequenceNumber,
                        ASBMessage.FieldId,
                        ASBMessage.FieldLabel,
                        ASBMessage.FieldSize,
                        ASBMessage.FieldEnqueuedTimeUTC,
                        ASBMessage.FieldDeadletterErrorDescription,
                    };
                }

                // Every other queue type, ASBQueue included, gets this set.
                return new DisplayableField[]
                {
                    ASBMessage.FieldSequenceNumber,
                    ASBMessage.FieldId,
                    ASBMessage.FieldLabel,
                    ASBMessage.FieldSize,
                    ASBMessage.FieldEnqueuedTimeUTC,
                    ASBMessage.FieldDeliveryCount,
                };
            }
        }
    }
}
