/*
 * Converts messages in both directions between the Azure Service Bus SDK types and the program's
 * ASBMessage. CreateFromBrokeredMessage copies a received message into an ASBMessage, turning its
 * times into local time and taking its state from GetMessageState. GetBrokeredMessage builds an
 * outgoing ServiceBusMessage from an ASBMessage. Both read the target entity's ASBDestinationInfo
 * to handle sessions and partitioning, and an optional SendingParams lets the caller override the
 * message id, schedule and session when sending.
 */
using Azure.Messaging.ServiceBus;
using Evbevik.ASB;
using Evbevik.Common;
using Evbevik.Common.Services;

namespace Evbevik.AzureSB
{
    public class ASB2MessageFactory
    {
        public static ASBMessage CreateFromBrokeredMessage(ServiceBusReceivedMessage brokeredMessage, ASBDestinationInfo queue)
        {
            // EnqueuedTime and ExpiresAt are DateTimeOffset values. Their .DateTime drops the
            // offset and has Unspecified kind, which ToLocalTime treats as UTC, so both fields end
            // up holding local clock time.
            ASBMessage message = new ASBMessage
            {
                MessageNonuniqueId = brokeredMessage.MessageId,
                MessageLabel = brokeredMessage.Subject,
                ContentType = brokeredMessage.ContentType,
                CorrelationId = brokeredMessage.CorrelationId,
                Destination = brokeredMessage.To,
                ReplyTo = brokeredMessage.ReplyTo,
                SequenceNumber = brokeredMessage.SequenceNumber,
                EnqueuedTimeUTC = brokeredMessage.EnqueuedTime.DateTime.ToLocalTime(),
                TimeToLive = brokeredMessage.TimeToLive,
                ExpiresAtUtc = brokeredMessage.ExpiresAt.DateTime.ToLocalTime()
            };
            // A message that was never scheduled reports a default time. Only a year after 1970
            // counts as a real schedule; otherwise ScheduledTime stays unset.
            if (brokeredMessage.ScheduledEnqueueTime.Year > 1970)
            {
                message.ScheduledTime = brokeredMessage.ScheduledEnqueueTime.DateTime.ToLocalTime();
            }
            // Stored one higher than the SDK's DeliveryCount, so an SDK count of 0 is shown as 1.
            message.DeliveryCount = brokeredMessage.DeliveryCount+1;
            message.State = GetMessageState(brokeredMessage);
            message.SessionId = brokeredMessage.SessionId;
            // For a session entity a missing id becomes "". GetBrokeredMessage treats "" as an
            // existing session in its KeepExistingSession check, but never copies it to the
            // outgoing SessionId.
            if(queue.RequiresSessions && message.SessionId == null)
            {
                message.SessionId = "";
            }
            foreach (var oneProp in brokeredMessage.ApplicationProperties)
            {
                // We don't need the state property, it is separated in the message with the enum type
                if(oneProp.Key != "x-opt-message-state")
                {
                    // The indexer replaces an existing key instead of throwing.
                    message.Properties[oneProp.Key] = oneProp.Value;
                }
            }
            // Size counts only the body bytes, not headers or application properties.
            message.MessageBody = brokeredMessage.Body.ToArray();
            message.Size = message.MessageBody.Length;
            message.PartitionKey = brokeredMessage.PartitionKey;
            message.DeadLetterSource = brokeredMessage.DeadLetterSource;
            return message;
        }

        public static ServiceBusMessage GetBrokeredMessage(ASBMessage message, ASBDestinationInfo queue, SendingParams sendingParams = null)
        {
            ServiceBusMessage brokeredMessage = new ServiceBusMessage(message.MessageBody);
            // With ReplaceMessageIds set, the original id is not copied and the new message keeps
            // whatever id the SDK gives it.
            if (message.MessageNonuniqueId != null && (sendingParams == null || !sendingParams.ReplaceMessageIds))
            {
                brokeredMessage.MessageId = message.MessageNonuniqueId;
            }
            brokeredMessage.Subject = message.MessageLabel;
            brokeredMessage.ContentType = message.ContentType;
            brokeredMessage.CorrelationId = message.CorrelationId;
            if (message.Destination != null && message.Destination != "")
            {
                brokeredMessage.To = message.Destination;
            }
            brokeredMessage.ReplyTo = message.ReplyTo;
            // TimeSpan.MaxValue is read as "no limit given" and leaves the SDK's own default in
            // place.
            if(message.TimeToLive != System.TimeSpan.MaxValue)
            {
                brokeredMessage.TimeToLive = message.TimeToLive;
            }
            var scheduledTime = message.ScheduledTime;
            // If in sendingParams we don't take into account scheduled time from the message,
            // or it is missing or in the past, we take the one from the params
            if (sendingParams != null &&
                (!sendingParams.UseScheduleTimeFromMessage || !scheduledTime.HasValue || scheduledTime.Value < System.DateTime.Now))
            {
                scheduledTime = sendingParams.ScheduledTime;
            }
            if (scheduledTime.HasValue)
            {
                // Local time is turned back into UTC, the reverse of the ToLocalTime in
                // CreateFromBrokeredMessage.
                brokeredMessage.ScheduledEnqueueTime = scheduledTime.Value.ToUniversalTime();
            }
            if(message.SessionId != null && message.SessionId != "")
            {
                brokeredMessage.SessionId = message.SessionId;
            }
            // This runs after the copy above, so the params win. With KeepExistingSession false,
            // the params session always replaces the message's, even when it is null. With it
            // true, only a null message session is replaced.
            if(sendingParams != null && (!sendingParams.KeepExistingSession || message.SessionId == null))
            {
                brokeredMessage.SessionId = sendingParams.SessionId;
            }

            // Every property goes out as-is; only the receive path filters out
            // x-opt-message-state.
            foreach (var oneProp in message.Properties)
            {
                brokeredMessage.ApplicationProperties[oneProp.Key] = oneProp.Value;
            }
            // Partition key should be set only if it is partitioned and not in a session
            if(queue.IsPartitioned && !queue.RequiresSessions && message.PartitionKey != null && message.PartitionKey != "" && (message.SessionId == null || message.SessionId == ""))
            {
                brokeredMessage.PartitionKey = message.PartitionKey;
            }

            return brokeredMessage;
        }

        /// <summary>
        /// Starts from the SDK's State and lets an "x-opt-message-state" application property
        /// override it. The numeric cast relies on MessageState members being in the SDK's order.
        /// The property value is unboxed to the enum, so it must be a boxed int or MessageState; a
        /// long or a string, for example, throws InvalidCastException.
        /// </summary>
        internal static MessageState GetMessageState(ServiceBusReceivedMessage brokeredMessage)
        {
            MessageState state = (MessageState)brokeredMessage.State;
            if (brokeredMessage.ApplicationProperties.TryGetValue("x-opt-message-state", out var val))
            {
                state = (MessageState)val;
            }
            return state;
        }

    }
}
