/*
 * Extends the base broker contract with asynchronous management of queues, topics and
 * subscriptions: create, update, read rules, change status, check existence and look up a queue by
 * path.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Evbevik.ASB;
using Evbevik.Common.Services;
using Evbevik.ASB.Internal;
using MQExplorer.Utils;
using System.Security.Cryptography;
using Azure.Messaging.ServiceBus.Administration;

namespace Evbevik.ASB.Services
{
    public interface IASBBrokerService : IBrokerService
    {
        Task CreateQueueAsync(ASBQueueDataInfo queue);
        /// <summary>
        /// Subscriptions are created and updated together with their rule list.
        /// </summary>
        Task CreateSubscriptionAsync(ASBSubscriptionInfo subscription, List<ASBRuleInfo> rules);
        Task CreateTopicAsync(ASBTopicDataInfo topic);
        /// <summary>
        /// There are two GetRulesAsync overloads. One takes a serializable description and returns
        /// a sequence; the other takes an ASBSubscriptionInfo and returns a List.
        /// </summary>
        Task<IEnumerable<ASBRuleInfo>> GetRulesAsync(SerializableSubscriptionDescription subsDescription);
        /// <summary>
        /// Applies one status to many entities in a single call.
        /// </summary>
        Task SetStatusAsync(IEnumerable<ASBDestinationInfo> items, EntityStatus status, IWorker worker);
        Task UpdateQueueAsync(ASBQueueDataInfo queue);
        Task UpdateSubscriptionAsync(ASBSubscriptionInfo subscription, List<ASBRuleInfo> rules);
        Task UpdateTopicAsync(ASBTopicDataInfo topic);
        Task<List<ASBRuleInfo>> GetRulesAsync(ASBSubscriptionInfo subscription);
        Task<bool> SubscriptionExistsAsync(string topic, string subscriptionName);
        Task<bool> TopicExistsAsync(string topicName);
        Task<ASBDestinationInfo> GetQueueByPathAsync(string queuePath);
    }
}
