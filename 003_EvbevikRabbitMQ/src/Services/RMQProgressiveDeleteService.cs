/*
 * Deletes messages one at a time from a RabbitMQ queue by handing each to an
 * RMQMessageProcessingService whose per-message action acknowledges the delivery tag, which
 * removes the message from the queue. Each message goes through DeleteMessageAsync, and CloseAsync
 * or CloseSync disposes the processing service.
 */
using Evbevik.Common.Services;
using Evbevik.RabbitMQ.Projects;
using MessageProxyLib.MQ;
using MQExplorer.Utils;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evbevik.RabbitMQ.Services;

public class RMQProgressiveDeleteService : IProgressiveDeleteService {

    private RMQMessageProcessingService processingService;

    public RMQProgressiveDeleteService(RMQQueueDataInfo queue, IEnumerable<IMessage> messages, bool reuseConnections, bool useRMQExclusiveMode) {
        this.processingService = new RMQMessageProcessingService(queue, messages, 
            (messageListService, deliveryTag) => messageListService.AckMessage(deliveryTag), 
            reuseConnections, useRMQExclusiveMode);
    }

    public Task CloseAsync() {
        CloseSync();
        return Task.CompletedTask;
    }

    public void CloseSync() {
        processingService.Dispose();
    }

    public Task DeleteMessageAsync(IMessage message, IWorker worker) {
        // Runs synchronously; the returned task is already complete.
        processingService.ProcessMessage(message, worker);
        return Task.CompletedTask;
    }
}
