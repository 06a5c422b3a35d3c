using System.Collections.Generic;
using System.Threading.Tasks;
using MQExplorer.Utils;

namespace Evbevik.Common.Services
{
    /// <summary>
    /// Loads a machine's queues and builds its tree.
    /// </summary>
    public interface IBrokerService
    {
        /// <summary>
        /// Commands stores the result on the machine's LoadedMachine before asking for a tree.
        /// </summary>
        ILoadedMachine LoadMachine(IWorker worker, bool isAutoRefresh, QueueDataInfo selectedQueue);
        TreeItem GetQueuesTree(bool showNonWritableQueues);
        /// <summary>
        /// The Kafka service answers this with its full queue tree.
        /// </summary>
        TreeItem GetSchemaCompareTree();
        TreeItem LoadTreeItem(IWorker worker, TreeItem treeItem, bool showNonWritableQueues, bool isAutoRefresh, QueueDataInfo selectedQueue);
        Task DeleteQueueAsync(QueueDataInfo queue);
        Task<QueueDataInfo[]> LoadMultiQueuePropertiesAsync(QueueDataInfo[] queues, IWorker worker);
        Task<QueueDataInfo[]> LoadMultiQueuePropertiesAsync(QueueDataInfo[] queues, List<DisplayableField> fields, IWorker worker);
    }
}
