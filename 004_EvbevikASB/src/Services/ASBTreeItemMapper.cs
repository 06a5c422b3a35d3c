/*
 * Builds the display tree for a machine from its loaded queues and topics. CreateTree picks one of
 * two layouts: a single entity puts the first queue and first topic straight under the machine,
 * otherwise queues and, when the tier supports them, topics go into folder nodes. The two flags
 * decide whether subscriptions and subqueue nodes are added under each entity. At the end the
 * loaded data captured in the constructor is assigned to machine.LoadedMachine and the machine
 * node is marked as having its children.
 */
using Evbevik.AzureSB;
using Evbevik.Common;
using System.Collections.Generic;
using System.Linq;

namespace Evbevik.ASB.Services
{
    public class ASBTreeItemMapper
    {
        private ASBMachineItem machine;
        private ASBLoadedMachine loadedMachine;

        public ASBTreeItemMapper(ASBMachineItem machine)
        {
            this.machine = machine;
            // Captured once here; the tree is built from this object and it is the value later
            // written back.
            this.loadedMachine = machine.ASBLoadedMachine;
        }

        public TreeItem CreateTree(bool showSubqueues, bool showSubscriptions)
        {
            TreeItem machineTreeItem = TreeItem.CreateForMachine(machine);

            if (machine.ASBLoadedMachine.IsSingleEntity)
            {
                CreateSingleEntityItem(machineTreeItem, showSubqueues, showSubscriptions);
            }
            else
            { 
                TreeItem queues = GetQueueTreeItems(showSubqueues);
                machineTreeItem.Add(queues);
                if (machine.TierHelper.SupportsTopics)
                {
                    TreeItem topics = GetTopicTreeItems(showSubqueues, showSubscriptions);
                    machineTreeItem.Add(topics);
                }
            }

            // Assigns the loaded machine captured in the constructor to the machine's
            // LoadedMachine.
            machine.LoadedMachine = loadedMachine;
            
            machineTreeItem.AreChildrenLoaded = true;

            return machineTreeItem;
        }

        /// <summary>
        /// Only index 0 of each list is used. A queue and a topic can both be added; with both
        /// lists empty the machine node stays without children.
        /// </summary>
        private void CreateSingleEntityItem(TreeItem machineTreeItem, bool showSubqueues, bool showSubscriptions)
        {
            if (loadedMachine.Queues.Count > 0)
            {
                var queue = loadedMachine.Queues[0];
                var queueTreeItem = TreeItem.CreateForQueue(queue);
                machineTreeItem.Add(queueTreeItem);
                AddQueueSubqueueTreeItems(queue, queueTreeItem, showSubqueues);
            }
            if (loadedMachine.Topics.Count > 0)
            {
                var topic = loadedMachine.Topics[0];
                TreeItem topicTreeItem = CreateTopicTreeItem(topic, showSubqueues, showSubscriptions);
                machineTreeItem.Add(topicTreeItem);
            }
        }

        private TreeItem GetQueueTreeItems(bool showSubqueues)
        {
            string queueLabel = "Queues";
            // The label reads "Queues (filtered)" when a queue filter is set; topics below follow
            // the same rule.
            if (machine.IsFilterSet(machine.QueueFilters))
                queueLabel += " (filtered)";
                
            var queues = TreeItem.CreateForQueueingGroup(queueLabel, machine, QueueIcon.Folder, QueueType.Queue, null);
            foreach (var queue in loadedMachine.Queues)
            {
                var queueTreeItem = TreeItem.CreateForQueue(queue);
                queues.Add(queueTreeItem);
                AddQueueSubqueueTreeItems(queue, queueTreeItem, showSubqueues);
            }
            return queues;
        }

        private TreeItem GetTopicTreeItems(bool showSubqueues, bool showSubscriptions)
        {
            string topicLabel = "Topics";
            if (machine.IsFilterSet(machine.TopicFilters))
                topicLabel += " (filtered)";
                
            var topics = TreeItem.CreateForQueueingGroup(topicLabel, machine, QueueIcon.Folder, QueueType.Topic, null);
            var topicItems = loadedMachine.Topics.Select(t => CreateTopicTreeItem(t, showSubqueues, showSubscriptions));
            topics.AddRange(topicItems);
            return topics;
        }

        /// <summary>
        /// Subscriptions, each with its subqueues, are added only when showSubscriptions is true;
        /// the topic's scheduled queue needs both flags. With showSubqueues alone the topic node
        /// has no children.
        /// </summary>
        private TreeItem CreateTopicTreeItem(ASBTopicDataInfo topic, bool showSubqueues, bool showSubscriptions)
        {

            var topicTreeItem = TreeItem.CreateForQueue(topic);
            if (showSubscriptions)
            {
                foreach (var sub in topic.LoadedSubscriptions)
                {
                    var subscriptionTreeItem = TreeItem.CreateForQueue(sub);
                    topicTreeItem.Add(subscriptionTreeItem);
                    AddSubscriptionSubqueueTreeItems(sub, subscriptionTreeItem, showSubqueues);
                }

                if (showSubqueues)
                {
                    topicTreeItem.Add(TreeItem.CreateForQueue(topic.ScheduledQueue));
                }
            }

            return topicTreeItem;
        }

        /// <summary>
        /// A queue gets five subqueue nodes in this order: dead-letter, transfer, transfer
        /// dead-letter, scheduled and deferred, plus an ungrouped-sessions node when the queue
        /// requires sessions.
        /// </summary>
        private void AddQueueSubqueueTreeItems(ASBDestinationInfo queue, TreeItem treeItem, bool showSubqueues)
        {
            if (showSubqueues)
            {
                treeItem.Add(TreeItem.CreateForQueue(queue.DeadletterQueue));
                treeItem.Add(TreeItem.CreateForQueue(queue.TransferQueue));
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
        /// A subscription gets three subqueue nodes (dead-letter, scheduled, deferred), no transfer
        /// nodes, plus the ungrouped-sessions node when sessions are required.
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
        /// Creates a new ungrouped-sessions entry for the queue and gives it the queue's count
        /// details before adding it; a null treeItem adds nothing.
        /// </summary>
        private void AddUngroupedSessionQueue(ASBDestinationInfo queue, TreeItem treeItem)
        {
            var ungroupedSessions = new ASBUngroupedSessionsQueue(machine, queue);
            ungroupedSessions.SetCountDetails(queue.CountDetails);
            treeItem?.Add(TreeItem.CreateForQueue(ungroupedSessions));
        }
    }
}
