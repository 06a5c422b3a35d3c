/*
 * Converts messages in both directions between the Service Bus BrokeredMessage type and the
 * ASBMessage type, with no state kept between calls. CreateFromBrokeredMessage copies headers,
 * properties and body out of a received message and turns its UTC times into local times. For AMQP
 * it takes the state from the "x-opt-message-state" property instead of the broker's State.
 * GetBrokeredMessage builds an outgoing message, and an optional SendingParams can override its
 * id, schedule time and session.
 */
using Evbevik.ASB;
using Evbevik.ASB.Internal;
using Evbevik.Common.Services;
using Microsoft.ServiceBus.Messaging;
using System;
using System.Collections.Generic;
using System.IO;


namespace Evbevik.AzureSB
{
    internal class ASBMessageFactory
    {
        public static ASBMessage CreateFromBrokeredMessage(BrokeredMessage brokeredMessage, bool isAmqp)
        {
            var message = new ASBMessage();

            message.MessageNonuniqueId = brokeredMessage.MessageId;
            message.Size = (int)brokeredMessage.Size;
            message.MessageLabel = brokeredMessage.Label;
            message.ContentType = brokeredMessage.ContentType;
            message.CorrelationId = brokeredMessage.CorrelationId;
            message.Destination = brokeredMessage.To;
            message.ReplyTo = brokeredMessage.ReplyTo;
            message.SequenceNumber = brokeredMessage.SequenceNumber;
            // The value is stored as local time even though the property name says UTC, and
            // ExpiresAtUtc below gets the same conversion.
            message.EnqueuedTimeUTC = brokeredMessage.EnqueuedTimeUtc.ToLocalTime();
            message.TimeToLive = brokeredMessage.TimeToLive;
            message.ExpiresAtUtc = brokeredMessage.ExpiresAtUtc.ToLocalTime();

            // DateTime.MinValue means no schedule was set, so in that case ScheduledTime keeps its
            // default.
            if (brokeredMessage.ScheduledEnqueueTimeUtc != DateTime.MinValue)
            {
                message.ScheduledTime = brokeredMessage.ScheduledEnqueueTimeUtc.ToLocalTime();
            }

            message.DeliveryCount = brokeredMessage.DeliveryCount;
            message.State = GetMessageState(brokeredMessage, isAmqp);
            message.SessionId = brokeredMessage.SessionId;

            foreach (var key in brokeredMessage.Properties.Keys)
            {
                // The AMQP state property is left out because GetMessageState has already turned
                // it into State; for non-AMQP messages every property is copied.
                if (!isAmqp || key != "x-opt-message-state")
                {
                    message.Properties[key] = brokeredMessage.Properties[key];
                }
            }

            message.MessageBody = GetMessageBody(brokeredMessage) ?? new byte[0];
            message.PartitionKey = brokeredMessage.PartitionKey;
            message.DeadLetterSource = brokeredMessage.DeadLetterSource;

            return message;
        }


        public static BrokeredMessage GetBrokeredMessage(ASBMessage message, ASBDestinationInfo queue, SendingParams sendingParams = null)
        {
            // The stream wraps the body array, and passing true hands ownership of that stream to
            // the BrokeredMessage.
            var res = new BrokeredMessage(new MemoryStream(message.MessageBody), true);

            // The id is copied unless the params ask for new ids; otherwise MessageId is left
            // untouched.
            if (message.MessageNonuniqueId != null && (sendingParams == null || !sendingParams.ReplaceMessageIds))  
            {
                res.MessageId = message.MessageNonuniqueId; 
            }

            res.Label = message.MessageLabel;
            res.ContentType = message.ContentType;
            res.CorrelationId = message.CorrelationId;
            
            if (!string.IsNullOrEmpty(message.Destination))
            {
                res.To = message.Destination;
            }

            res.ReplyTo = message.ReplyTo;
            res.TimeToLive = message.TimeToLive;

            DateTime? scheduledTime = message.ScheduledTime;

            // With params present, the message's own time survives only if
            // UseScheduleTimeFromMessage is set and the time is not already past. Otherwise
            // sendingParams.ScheduledTime replaces it, even when that is null. Example: a message
            // scheduled one hour ago falls through to the params time. Without params, the message
            // time is used as is.
            if (sendingParams != null)
            {
                if (sendingParams.UseScheduleTimeFromMessage && scheduledTime != null && scheduledTime >= DateTime.Now)
                {
                    ; // use scheduledTime as it is
                }
                else
                {
                    scheduledTime = sendingParams.ScheduledTime;
                }
            }

            if (scheduledTime != null) 
            {
                // The local time is converted back to UTC, which reverses the ToLocalTime done
                // when reading.
                res.ScheduledEnqueueTimeUtc = scheduledTime.Value.ToUniversalTime();
            }

            if (!string.IsNullOrEmpty(message.SessionId))
            {
                res.SessionId = message.SessionId;
            }

            // The params replace the session unless KeepExistingSession is set and the message has
            // a SessionId. An empty SessionId counts as existing here but was not copied above, so
            // in that case res keeps its default session.
            if (sendingParams != null)
            {
                if (!sendingParams.KeepExistingSession || message.SessionId == null)
                {
                    res.SessionId = sendingParams.SessionId;
                }
            }

            foreach (var key in message.Properties.Keys)
            {
                res.Properties[key] = message.Properties[key];
            }

            // A partition key is set only on a partitioned entity that does not require sessions,
            // and only when the message has no session id. The test checks message.SessionId, not
            // res.SessionId, so a session supplied by the params does not block it.
            if (queue.IsPartitioned && !queue.RequiresSessions && !string.IsNullOrEmpty(message.PartitionKey) && string.IsNullOrEmpty(message.SessionId))
            {
                res.PartitionKey = message.PartitionKey;
            }

            return res;
        }


        /// <summary>
        /// Reads the body as a stream and copies it into a MemoryStream built over a fixed array of
        /// s.Length bytes. That stream cannot grow, so the copy relies on Length being available
        /// and matching the content; ToArray then returns the bytes written.
        /// </summary>
        static byte[] GetMessageBody(BrokeredMessage messageToRead)
        {
            Stream s = messageToRead.GetBody<Stream>();

            if (s != null)
            {
                MemoryStream ms = new MemoryStream(new byte[s.Length]);
                s.CopyTo(ms);
                return ms.ToArray();
            }

            return new byte[0];
        }

        /// <summary>
        /// The broker's State is the default answer. For AMQP messages, a stored
        /// "x-opt-message-state" value replaces it and must unbox to MessageState.
        /// </summary>
        internal static MessageState GetMessageState(BrokeredMessage brokeredMessage, bool isAmqp)
        {
            MessageState state = brokeredMessage.State;
            object amqpState;

            if (isAmqp && brokeredMessage.Properties.TryGetValue("x-opt-message-state", out amqpState))
            {
                state = (MessageState)amqpState;
            }
            return state;
        }
    }
}
