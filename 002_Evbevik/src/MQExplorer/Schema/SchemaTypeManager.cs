/*
 * Sorts queue types and tree items into SchemaType categories. It also decides whether a schema
 * exported as one category can be imported onto a target of another category on the same messaging
 * system.
 */
using Evbevik.Common;
using MessageProxyLib.MQ;
using System.Linq;

namespace MQExplorer.Schema
{
    public class SchemaTypeManager
    {
        public static SchemaType GetSchemaType(QueueType queueType)
        {
            switch (queueType)
            {
                case QueueType.AMQTopic:
                case QueueType.RMQExchange:
                    return SchemaType.Topics;
                case QueueType.RMQExternalExchange:
                case QueueType.RMQPipeExchange:
                    return SchemaType.Exchanges;
                case QueueType.RMQSubscription:
                    return SchemaType.Subscriptions;
                default:
                    // Every queue type not listed above, ActiveMQ queues included, counts as
                    // Queues.
                    return SchemaType.Queues;
            }
        }

        public static SchemaType GetSchemaType(TreeItem item)
        {
            // Machine is both the answer for the machine node and the fallback for any item that
            // matches none of the branches below.
            SchemaType schemaType = SchemaType.Machine;
            if (item.ItemType != TreeItemType.Machine)
            {
                // IsRMQVhost is tested before the RMQVhost item type, so only items that pass that
                // test become Vhost. Other RMQVhost-typed items take the category of their first
                // child queue.
                if (item.IsRMQVhost)
                {
                    schemaType = SchemaType.Vhost;
                }
                else if (item.ItemType == TreeItemType.RMQVhost)
                {
                    // First() throws InvalidOperationException when the node has no child queues,
                    // so this branch needs at least one child.
                    schemaType = GetSchemaType(item.GetChildQueuesWithoutSubqueues().First().QueueType);
                }
                else if (item.IsQueueGroup)
                {
                    schemaType = GetSchemaType(item.QueueType);
                }
                else if (item.IsQueue)
                {
                    schemaType = GetSchemaType(item.Queue.QueueType);
                }
                else if (item.IsSpecificPolicyGroup)
                {
                    schemaType = SchemaType.Policies;
                }
            }

            return schemaType;
        }

        public static bool CanBeImported(MessagingSystemType importedMessagingSystemType, SchemaType importedSchemaType, MessagingSystemType targetMessagingSystemType, SchemaType targetSchemaType)
        {
            if (importedMessagingSystemType != targetMessagingSystemType)
            {
                return false;
            }

            // A matching category is always accepted once the systems agree. The switch below only
            // widens what a differing category may go into.
            if (importedSchemaType == targetSchemaType)
            {
                return true;
            }

            switch (targetMessagingSystemType)
            {
                case MessagingSystemType.ActiveMQ:
                case MessagingSystemType.RabbitMQ:
                    // On ActiveMQ and RabbitMQ, a machine target takes a schema of any category.
                    if (targetSchemaType == SchemaType.Machine)
                    {
                        return true;
                    }
                    break;
                case MessagingSystemType.Azure_SB:
                    // && binds tighter than ||. For example, Subscriptions onto a Topics target
                    // gives true, while Subscriptions onto a Machine target gives false.
                    if (targetSchemaType == SchemaType.Machine && importedSchemaType != SchemaType.Subscriptions
                        || targetSchemaType == SchemaType.Topics && importedSchemaType == SchemaType.Subscriptions)
                    {
                        return true;
                    }
                    break;
                case MessagingSystemType.AzureEventHub:
                    // Event Hub targets accept a Vhost schema onto the machine, and any
                    // non-Machine schema onto a vhost.
                    if (targetSchemaType == SchemaType.Machine && importedSchemaType == SchemaType.Vhost || targetSchemaType == SchemaType.Vhost && importedSchemaType != SchemaType.Machine)
                    {
                        return true;
                    }
                    break;
            }

            // Systems not listed, and unmatched combinations, accept only an identical category.
            return false;
        }
    }
}
