/*
 * Supplies the column lists for a queue view: every displayable MessageProxy field plus body size,
 * body text, a resolved sender id and an order number, and a default selection chosen by queue
 * type.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Security.Principal;
using System.DirectoryServices.AccountManagement;
using Evbevik.Common;
using MQExplorer.MQ;

namespace Evbevik.MSMQ
{
    public class MSMQMessageFieldFactory : IDisplayableFieldsFactory
    {
        private readonly QueueType queueType;

        public MSMQMessageFieldFactory(QueueType queueType)
        {
            this.queueType = queueType;
        }

        public DisplayableField[] AllAvailableFields
        {
            get
            {
                var availableFields = new List<DisplayableField>();
                // Create returns null for fields without a Displayable attribute, so only
                // annotated fields become columns.
                foreach (var field in typeof(MessageProxy).GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    var displayableField = MSMQMessageField.Create(field.Name);
                    if (displayableField != null)
                    {
                        availableFields.Add(displayableField);
                    }
                }

                availableFields.Add(MSMQMessageField.Create("BodySize"));
                availableFields.Add(MSMQMessageField.Create("BodyText"));

                // Sender Id is computed, not reflected, so it is a LambdaField backed by
                // GetSenderIdString.
                availableFields.Add(new LambdaField<MessageProxy>("Sender Id", typeof(string), this.GetSenderIdString, null));
                availableFields.Add(new OrderedNumberMessageField());

                return availableFields.ToArray();
            }
        }

        // info on senderId here: https://msdn.microsoft.com/en-us/library/windows/desktop/ff706015(v=vs.85).aspx

        private string GetSenderIdString(MessageProxy message)
        {
            // Missing or empty sender bytes give an empty string without any lookup.
            if (message.SenderId == null || message.SenderId.Length <= 0)
            {
                return "";
            }

            try
            {
                // Bytes that don't form a valid SID throw here and reach the outer catch, which
                // returns an empty string.
                var sid = new SecurityIdentifier(message.SenderId, 0);
                try
                {
                    //try to resolve the name from AD
                    using (var context = new PrincipalContext(ContextType.Domain))
                    using (var principal = UserPrincipal.FindByIdentity(context, IdentityType.Sid, sid.Value))
                    {
                        // A failed domain lookup, including a null principal when no account
                        // matches, falls back to the SID's string form.
                        return principal.Name;
                    }
                }
                catch
                {
                    return sid.Value;
                }
            }
            catch
            {
                return "";
            }
        }

        public DisplayableField[] DefaultFields
        {
            get
            {
                // Connection and Inbox share one column set; acknowledgment queues add the
                // acknowledgment type and destination path; any other type throws
                // NotSupportedException.
                switch (queueType)
                {
                    case QueueType.Connection:
                    case QueueType.Inbox:
                        return new DisplayableField[]
				{
					MSMQMessageField.Create("Label"),
					MSMQMessageField.Create("BodySize"),
					MSMQMessageField.Create("SentTime"),
					MSMQMessageField.Create("Priority"),
					MSMQMessageField.Create("Id")
				};
                    case QueueType.Acknowledgment:
                        return new DisplayableField[]
				{
					MSMQMessageField.Create("Acknowledgment"),
					MSMQMessageField.Create("Label"),
					MSMQMessageField.Create("DestinationQueuePath"),
					MSMQMessageField.Create("SentTime"),
					MSMQMessageField.Create("BodySize"),
					MSMQMessageField.Create("Priority"),
					MSMQMessageField.Create("Id")
				};
                    default:
                        throw new NotSupportedException("Queue type not handled: " + queueType);
                }
            }
        }
    }
}
