/*
 * Extends the base queue and progressive-delete contracts with more queue operations. These cover
 * deferring, scheduling and dead-lettering groups of messages, reading counts, refreshing topic
 * and subscription counts, and listing sessions and their state.
 */
using Evbevik.ASB.Internal;
using Evbevik.Common;
using Evbevik.Common.Services;
using MQExplorer.MQ;
using MQExplorer.Utils;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evbevik.ASB.Services
{
    public interface IASBQueueService : IQueueService, IProgressiveDeleteService
    {
        Task DeferMessagesAsync(MessageGroup messageGroup, IWorker worker);
        /// <summary>
        /// FetchCount returns nothing, while FetchCountDetails returns the five-part counts.
        /// </summary>
        void FetchCount();
        SerializableMessageCountDetails FetchCountDetails();
        Task ScheduleMessagesAsync(MessageGroup messageGroup, SendingParams scheduleParams, IWorker worker);
        Task<QueueDataInfo> MoveToDeadLetterAsync(MessageGroup messageGroup, string deadletterReason, string deadletterErrorDescription, bool leaveExistingProperties, IWorker worker);
        Task RefreshTopicAndSubscriptionsCountsAsync();
        /// <summary>
        /// Session state is raw bytes, loaded and saved by session id.
        /// </summary>
        Task<byte[]> LoadSessionStateAsync(string sessionId);
        Task SaveStateASync(string sessionId, byte[] newSessionBytes);
        Task<IEnumerable<ASBSession>> GetSessionsAsync(IWorker worker);
    }

}
