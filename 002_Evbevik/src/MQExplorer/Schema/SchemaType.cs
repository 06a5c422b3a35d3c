/*
 * Eight schema object kinds, from Machine (0) to Subscriptions (7).
 */
namespace MQExplorer.Schema
{
    public enum SchemaType
    {
        Machine,
        Vhost,
        Queues,
        Topics,
        Exchanges,
        Policies,
        Bindings,
        Subscriptions
    }
}
