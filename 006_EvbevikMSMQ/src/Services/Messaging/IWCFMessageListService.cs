/*
 * Defines a session-bound WCF contract that hands out messages one at a time.
 * StartFetchingMessages sets the queue, the fields to read and an optional limit, GetNextMessage
 * then returns each message as bytes, and Close ends the session.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Evbevik.Common;
using Evbevik.MSMQ.Projects;

namespace Evbevik.MSMQ.Services.Messaging
{
    [ServiceContract(SessionMode = SessionMode.Required)]
    public interface IWCFMessageListService
    {
        [OperationContract]
        void StartFetchingMessages(MSMQMachineItem machine, QueueDataInfo queue, List<string> messageFieldNames, bool isNumberOfMessagesLimited, int numberOfDisplayedMessages);
        /// <summary>
        /// Because this is not initiating, WCF rejects it unless StartFetchingMessages has already
        /// opened the session.
        /// </summary>
        [OperationContract(IsInitiating = false)]
        byte[] GetNextMessage();

        [OperationContract(IsTerminating = true)]
        void Close();
    }
}
