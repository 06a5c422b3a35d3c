/*
 * Builds the navigation tree for one Service Bus machine from the entities already held in its
 * ASBLoadedMachine. CreateTree either shows the single entity the machine is bound to, or builds a
 * Queues group and, when the tier supports topics, a Topics group. Each queue, topic and
 * subscription can get child nodes for its subqueues, and topics can list their subscriptions. The
 * showSubqueues and showSubscriptions flags are passed down to every helper. After building, the
 * snapshot taken in the constructor is stored as machine.LoadedMachine and the root is marked as
 * having its children loaded.
 */
using Evbevik.Common;
using System.Collections.Generic;
using System.Linq;

namespace Evbevik.ASB.Services
{
    public class ASBTreeItemMapper
    {
        private ASBMachineItem machine;
        /// <summary>
        /// Captured once in the constructor. If machine.ASBLoadedMachine is later replaced, the
        /// helpers still read this older object.
        /// </summary>
        private ASBLoadedMachine loadedMachine;

        public ASBTreeItemMapper(ASBMachineItem machine)
        {
            this.machine = machine;
            this.loadedMachine = machine.ASBLoadedMachine;
        }
                
        public TreeItem CreateTree(bool showSubqueues, bool showSubscriptions)
        {
            TreeItem machineTreeItem = TreeItem.CreateForMachine(machine);

            // The single-entity check reads the machine's current ASBLoadedMachine, while the
            // nodes themselves come from the loadedMachine field.
            if (machine.ASBLoadedMachine.IsSingleEntity)
            {
                CreateSingleEntityItem(machineTreeItem, showSubqueues, showSubscriptions);
            }
            else
            {
                TreeItem queueTreeItem = GetQueueTreeItems(showSubqueues);
                machineTreeItem.Add(queueTreeItem);

                if (machine.TierHelper.SupportsTopics)
                {
                    TreeItem topicTreeItem = GetTopicTreeItems(showSubqueues, showSubscriptions);
                    machineTreeItem.Add(topicTreeItem);
                }
            }

            // Stores the snapshot that was used for the tree as the machine's LoadedMachine.
            // AreChildrenLoaded marks the root as already populated.
            machine.LoadedMachine = this.loadedMachine;
            machineTreeItem.AreChildrenLoaded = true;
            return machineTreeItem;
        }

        /// <summary>
        /// Only the first queue and the first topic are shown. Either may be missing, and if both
        /// lists are empty the machine node has no children.
        /// </summary>
        private void CreateSingleEntityItem(TreeItem machineTreeItem, bool showSubqueues, bool showSubscriptions)
        {
            if (loadedMachine.Queues.Count > 0)
            {
                ASBQueueDataInfo singleQueue = loadedMachine.Queues[0];
                // Unlike the grouped path, this single queue node gets no Status property.
                TreeItem singleTreeItem = TreeItem.CreateForQueue(singleQueue);
                machineTreeItem.Add(singleTreeItem);
                AddQueueSubqueueTreeItems(singleQueue, singleTreeItem, showSubqueues);
            }

            if (loadedMachine.Topics.Count > 0)
            {
                ASBTopicDataInfo singleTopic = loadedMachine.Topics[0];
                TreeItem singleTreeItem = CreateTopicTreeItem(singleTopic, showSubqueues, showSubscriptions);
                machineTreeItem.Add(singleTreeItem);                
            }
        }

        private TreeItem GetQueueTreeItems(bool showSubqueues)
        {
            string queueLabel = "Queues";

            // When queue filters are set the label reads "Queues (filtered)"; the loaded list is
            // used as it is.
            if (machine.IsFilterSet(machine.QueueFilters))
            {
                queueLabel += " (filtered)";
            }

            TreeItem queueGroup = TreeItem.CreateForQueueingGroup(queueLabel, machine, QueueIcon.Folder, QueueType.QueuingGroup);
            
            foreach (var queue in loadedMachine.Queues)
            {
                TreeItem queueTreeItem = TreeItem.CreateForQueue(queue);
                queueTreeItem.Properties["Status"] = queue.Status.ToString();
                queueGroup.Add(queueTreeItem);
                AddQueueSubqueueTreeItems(queue, queueTreeItem, showSubqueues);
            }

            return queueGroup;
        }

        private TreeItem GetTopicTreeItems(bool showSubqueues, bool showSubscriptions)
        {
            string topicLabel = "Topics";

            if(machine.IsFilterSet(machine.TopicFilters))
            {
                topicLabel += " (filtered)";
            }     

            TreeItem topicGroup = TreeItem.CreateForQueueingGroup(topicLabel, machine, QueueIcon.Folder, QueueType.TopicGroup);

            // Select is lazy, so the topic nodes are built only when AddRange enumerates the
            // sequence.
            var topicTreeItems = loadedMachine.Topics.Select(t => CreateTopicTreeItem(t, showSubqueues, showSubscriptions));
            topicGroup.AddRange(topicTreeItems);
            
            return topicGroup;
        }

        private TreeItem CreateTopicTreeItem(ASBTopicDataInfo topic, bool showSubqueues, bool showSubscriptions)
        {
            TreeItem topicTreeItem = TreeItem.CreateForQueue(topic);
            topicTreeItem.Properties["Status"] = topic.Status.ToString();

            // Without showSubscriptions a topic gets no children at all, not even its scheduled
            // subqueue, whatever showSubqueues says.
            if (showSubscriptions)
            {
                foreach (var sub in topic.LoadedSubscriptions)
                {
                    TreeItem subTreeItem = TreeItem.CreateForQueue(sub);
                    subTreeItem.Properties["Status"] = sub.Status.ToString();
                    topicTreeItem.Add(subTreeItem);
                    AddSubscriptionSubqueueTreeItems(sub, subTreeItem, showSubqueues);
                }

                if (showSubqueues)
                {
                    // At topic level the scheduled subqueue is the only subqueue added.
                    topicTreeItem.Add(TreeItem.CreateForQueue(topic.ScheduledQueue));
                }
            }

            return topicTreeItem;
        }        

        /// <summary>
        /// Queue subqueues are added in this order: dead-letter, transfer (only when TransferQueue
        /// is not null), transfer dead-letter, scheduled, DefferedQueue, and finally ungrouped
        /// sessions for session-enabled queues.
        /// </summary>
        private void AddQueueSubqueueTreeItems(ASBDestinationInfo queue, TreeItem treeItem, bool showSubqueues)
        {           
            if (showSubqueues)
            {
                treeItem.Add(TreeItem.CreateForQueue(queue.DeadletterQueue));
                
                if(queue.TransferQueue != null)
                {
                    treeItem.Add(TreeItem.CreateForQueue(queue.TransferQueue));
                }

                treeItem.Add(TreeItem.CreateForQueue(queue.TransferDeadletterQueue));
                treeItem.Add(TreeItem.CreateForQueue(queue.ScheduledQueue));
                treeItem.Add(TreeItem.CreateForQueue(queue.DefferedQueue));

                if (queue.RequiresSessions)
                {
                    AddUngroupedSessionQueue(queue, treeItem);                    
                }
            }
        }

        /// <summary>
        /// Subscriptions get the dead-letter, scheduled and DefferedQueue entries, with no transfer
        /// entries.
        /// </summary>
        private void AddSubscriptionSubqueueTreeItems(ASBDestinationInfo queue, TreeItem treeItem, bool showSubqueues)
        {
            if (showSubqueues)
            {
                treeItem.Add(TreeItem.CreateForQueue(queue.DeadletterQueue));
                treeItem.Add(TreeItem.CreateForQueue(queue.ScheduledQueue));
                treeItem.Add(TreeItem.CreateForQueue(queue.DefferedQueue));

                if (queue.RequiresSessions)
                {
                    AddUngroupedSessionQueue(queue, treeItem);
                }
            }
        }

        /// <summary>
        /// Creates a new ASBUngroupedSessionsQueue on every call and copies the parent's
        /// CountDetails into it, so the node shows the parent's counts.
        /// </summary>
        private void AddUngroupedSessionQueue(ASBDestinationInfo queue, TreeItem treeItem)
        {
            ASBUngroupedSessionsQueue sessionsQueue = new ASBUngroupedSessionsQueue(machine, queue);
            sessionsQueue.SetCountDetails(queue.CountDetails);            
            treeItem?.Add(TreeItem.CreateForQueue(sessionsQueue));
        }        
    }
}
