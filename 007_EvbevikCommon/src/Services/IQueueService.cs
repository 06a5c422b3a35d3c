using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MessageProxyLib.MQ;
using MQExplorer.MQ;
using MQExplorer.Utils;

namespace Evbevik.Common.Services
{
    /// <summary>
    /// Operations on the messages of one queue.
    /// </summary>
    public interface IQueueService
    {
        long GetCount();
        void LoadFullMessages(MessageGroup messages, IWorker worker);
        Task PurgeAsync(IWorker worker);
        Task DeleteMessagesAsync(MessageGroup messages, IWorker worker);
        Task<string> SendMessageAsync(IMessage message, SendingParams sendingParam);
        void SendMessages(IWorker worker, MessageGroup messages, SendingParams sendingParam);
        void SendToBack(IWorker worker, MessageGroup messages);
        IMessage PeekFirstMessage();
        void SaveFullMessages(IWorker worker, MessageGroup messages, Action<IMessage, bool> onMessageLoaded);
        Task<IList<QueueDataInfo>> RequeueMessagesAsync(IWorker worker, MessageGroup messages, SendingParams sendingParams);
        int CountUnselectedMessagesMovedToDeadletterDuringDelete(MessageGroup messagesToBeDeleted, IList<IMessage> allMessages);
    }

    /// <summary>
    /// Deletes messages one at a time, for systems that must receive a message to delete it.
    /// </summary>
    public interface IProgressiveDeleteService
    {
        Task CloseAsync();
        void CloseSync();
        Task DeleteMessageAsync(IMessage message, IWorker worker);
    }

    /// <summary>
    /// Options of a send. By default the session id is kept and the scheduled time is not.
    /// </summary>
    public class SendingParams
    {
        public bool ReplaceMessageIds;
        public bool UseScheduleTimeFromMessage;
        /// <summary>
        /// May be null, which clears the schedule.
        /// </summary>
        public DateTime? ScheduledTime;
        public bool KeepExistingSession = true;
        public string SessionId;
    }
}
