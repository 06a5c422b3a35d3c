using System.Collections.Generic;
using MessageProxyLib.MQ;

namespace Evbevik.Common.Services
{
    /// <summary>
    /// Reads the messages of a queue one by one, after StartFetchingMessages and until Close.
    /// GetNextMessage returns null when there are no more.
    /// </summary>
    public interface IMessageListService
    {
        void StartFetchingMessages(QueueDataInfo queue, List<DisplayableField> messageFields, IMessageLoadingDetails details = null);
        IMessage GetNextMessage();
        void Close();
    }

    /// <summary>
    /// Extra options of a listing that only some messaging systems have.
    /// </summary>
    public interface IMessageLoadingDetails
    {
    }
}
