/*
 * Writes an Azure Service Bus namespace schema into a JObject as a "Queues" array and a "Topics"
 * array, where each topic carries its own "Subscriptions" array. A whole-machine export reads the
 * queue and topic lists that the constructor captures from the machine. A selection export sorts
 * the chosen items by type, adds the parent topics of any chosen subscriptions, and keeps under
 * each topic only the chosen subscriptions. Subscriptions are reloaded in one batch through a
 * broker service, created on first use, so their rules can be written. The public field lists also
 * drive ASBSchemaImporter, so changing them changes both export and import.
 */
using Evbevik.ASB;
using Evbevik.ASB.Services;
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.GUI.Shared.Services;
using Evbevik.Plugin;
using MQExplorer.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MQExplorer.Schema.Specific
{
  public class ASBSchemaExporter : BaseSchemaExporter
  {
    private ASBMachineItem machine;
    /// <summary>
    /// Read once from the machine in the constructor, so a whole-machine export uses the lists
    /// loaded at that moment.
    /// </summary>
    private ASBLoadedMachine loadedMachine;
    /// <summary>
    /// Created on the first subscription export and reused after that.
    /// </summary>
    private IASBBrokerService brokerService;

    public ASBSchemaExporter(ASBMachineItem machine)
    {
      this.machine = machine;
      this.loadedMachine = machine.ASBLoadedMachine;
    }

    /// <summary>
    /// Queue properties written for each queue, in this order. ASBSchemaImporter reads the same
    /// list back and derives its basic-tier and changeable subsets from it.
    /// </summary>
    public static List<DisplayableField> QueueFields = new List<DisplayableField>()
    {
      ASBQueueFieldFactory.DisplayName,
      ASBQueueFieldFactory.AutoDeleteOnIdle,
      ASBQueueFieldFactory.DefaultMessageTimeToLive,
      ASBQueueFieldFactory.DuplicateDetectionHistoryTimeWindow,
      ASBQueueFieldFactory.EnableBatchedOperations,
      ASBQueueFieldFactory.EnableDeadLetteringOnMessageExpiration,
      ASBQueueFieldFactory.EnableExpress,
      ASBQueueFieldFactory.EnablePartitioning,
      ASBQueueFieldFactory.ForwardDeadLetteredMessagesTo,
      ASBQueueFieldFactory.ForwardTo,
      ASBQueueFieldFactory.IsAnonymousAccessible,
      ASBQueueFieldFactory.LockDuration,
      ASBQueueFieldFactory.MaxDeliveryCount,
      ASBQueueFieldFactory.MaxSizeInMegabytes,
      ASBQueueFieldFactory.RequiresDuplicateDetection,
      ASBQueueFieldFactory.RequiresSession,
      ASBQueueFieldFactory.Status,
      ASBQueueFieldFactory.SupportOrdering,
      ASBQueueFieldFactory.UserMetadata
    };

    /// <summary>
    /// Topic properties, shared with the importer, which removes partitioning and duplicate
    /// detection to get the topic fields it can change.
    /// </summary>
    public static List<DisplayableField> TopicFields = new List<DisplayableField>()
    {
      ASBTopicFieldFactory.DisplayName,
      ASBTopicFieldFactory.AutoDeleteOnIdle,
      ASBTopicFieldFactory.DefaultMessageTimeToLive,
      ASBTopicFieldFactory.DuplicateDetectionHistoryTimeWindow,
      ASBTopicFieldFactory.EnableBatchedOperations,
      ASBTopicFieldFactory.EnableExpress,
      ASBTopicFieldFactory.EnableFilteringMessagesBeforePublishing,
      ASBTopicFieldFactory.EnablePartitioning,
      ASBTopicFieldFactory.IsAnonymousAccessible,
      ASBTopicFieldFactory.MaxSizeInMegabytes,
      ASBTopicFieldFactory.RequiresDuplicateDetection,
      ASBTopicFieldFactory.Status,
      ASBTopicFieldFactory.SupportOrdering,
      ASBTopicFieldFactory.UserMetadata
    };

    /// <summary>
    /// Subscription properties, shared with the importer, which adds its rules field to this list
    /// when comparing.
    /// </summary>
    public static List<DisplayableField> SubscriptionFields = new List<DisplayableField>()
    {
      ASBSubscriptionFieldFactory.DisplayName,
      ASBSubscriptionFieldFactory.AutoDeleteOnIdle,
      ASBSubscriptionFieldFactory.DefaultMessageTimeToLive,
      ASBSubscriptionFieldFactory.EnableBatchedOperations,
      ASBSubscriptionFieldFactory.EnableDeadLetteringOnFilterEvaluationExceptions,
      ASBSubscriptionFieldFactory.EnableDeadLetteringOnMessageExpiration,
      ASBSubscriptionFieldFactory.ForwardDeadLetteredMessagesTo,
      ASBSubscriptionFieldFactory.ForwardTo,
      ASBSubscriptionFieldFactory.LockDuration,
      ASBSubscriptionFieldFactory.MaxDeliveryCount,
      ASBSubscriptionFieldFactory.RequiresSession,
      ASBSubscriptionFieldFactory.Status,
      ASBSubscriptionFieldFactory.UserMetadata
    };

    public override async Task ExportMachineToJsonAsync(JObject json, IWorker worker)
    {
      // Queues are written first. Passing null as the subscription filter makes each topic export
      // all of its LoadedSubscriptions.
      ExportQueues(json, loadedMachine.Queues);
      await ExportTopicsAsync(json, loadedMachine.Topics, null, worker);
    }

    private void ExportQueues(JObject json, IEnumerable<ASBQueueDataInfo> queues)
    {
      var jArray = new JArray();
      // The array is attached before it is filled, so an empty input still writes an empty
      // "Queues" array instead of leaving the key out.
      json["Queues"] = jArray;

      foreach (var q in queues)
      {
        var jQueue = ExportQueue(q, QueueFields);
        jArray.Add(jQueue);
      }
    }

    private async Task ExportTopicsAsync(JObject json, IEnumerable<ASBTopicDataInfo> topics, IEnumerable<ASBSubscriptionInfo> includedSubscriptions, IWorker worker)
    {
      var topicsArray = new JArray();
      json["Topics"] = topicsArray;

      foreach (ASBTopicDataInfo topic in topics)
      {
        // If the user cancels, the loop stops before the next topic, and the topics already added
        // stay in the output.
        if (worker.CancellationPending) return;

        var jTopic = ExportQueue(topic, TopicFields);
        topicsArray.Add(jTopic);

        var subsArray = new JArray();
        jTopic["Subscriptions"] = subsArray;

        // With a filter, a subscription goes under a topic only when its parent's AzurePath equals
        // that topic's path.
        if (includedSubscriptions == null)
          await ExportSubscriptionsAsync(worker, topic.LoadedSubscriptions, subsArray);
        else
          await ExportSubscriptionsAsync(worker, includedSubscriptions.Where(s => s.ParentTopic.AzurePath == topic.AzurePath), subsArray);
      }
    }

    private async Task ExportSubscriptionsAsync(IWorker worker, IEnumerable<ASBSubscriptionInfo> subscriptions, JArray subsJson)
    {
      if (brokerService == null)
        brokerService = ServiceFactoryRepository.Instance.GetASBBrokerService(machine);

      // One batch call loads properties for all subscriptions of the topic, and each result is
      // cast back to ASBSubscriptionInfo.
      var subsWithRules = await brokerService.LoadMultiQueuePropertiesAsync(subscriptions.ToArray(), worker);

      for (int i = 0; i < subsWithRules.Length; i++)
      {
        var subscription = (ASBSubscriptionInfo)subsWithRules[i];
        var jSub = ExportQueue(subscription, SubscriptionFields);
        // If RulesJson is null, no "Rules" key is written, and the importer then gives the
        // subscription a single default rule.
        if (subscription.RulesJson != null)
        {
          // Rules are stored in JSON 
          jSub["Rules"] = JArray.Parse(subscription.RulesJson);
        }
        subsJson.Add(jSub);
      }
    }

    /// <summary>
    /// Returns null for items that are not queues and for any queue type other than ASB queue or
    /// topic, including subscriptions.
    /// </summary>
    public static List<DisplayableField> GetFields(TreeItem treeItem)
    {
      if (treeItem.IsQueue)
      {
        if (treeItem.Queue.QueueType == QueueType.ASBQueue) return QueueFields;
        if (treeItem.Queue.QueueType == QueueType.ASBTopic) return TopicFields;
      }
      return null;
    }

    public override async Task<SchemaType> ExportSelectedItemsToJsonAsync(JObject json, List<TreeItem> treeItems, IWorker worker)
    {
      var items = new List<QueueDataInfo>();
      foreach (var item in treeItems)
      {
        // A folder adds its child queues without subqueues. No duplicates are removed if the same
        // queue is also chosen on its own.
        if (item.ItemType == TreeItemType.FolderAllQueuesIncludingSubqueues)
          items.AddRange(item.GetChildQueuesWithoutSubqueues());

        if (item.IsQueue) items.Add(item.Queue);
      }
      return await ExportQueuesToJsonAsync(json, items, worker);
    }

    public override bool IsExportAvailable(QueueType queueType)
    {
      return
        queueType == QueueType.ASBQueue ||
        queueType == QueueType.ASBTopic ||
        queueType == QueueType.ASBSubscription;
    }

    public override async Task<SchemaType> ExportQueuesToJsonAsync(JObject json, IEnumerable<QueueDataInfo> queues, IWorker worker)
    {
      var asbQueues = queues.OfType<ASBQueueDataInfo>().ToList();
      ExportQueues(json, asbQueues);

      var subscriptions = queues.OfType<ASBSubscriptionInfo>();
      var topics = queues.OfType<ASBTopicDataInfo>();

      // With subscriptions present, the topic set is the chosen topics united with the distinct
      // parents of the chosen subscriptions. For example, choosing topic T1 and subscription S of
      // T2 exports T1 with an empty Subscriptions array and T2 with only S.
      if (subscriptions.Count() > 0)
      {
        var allTopics = topics
          .Union
            (subscriptions
            .Select(s => s.ParentTopic)
            .Distinct());

        await ExportTopicsAsync(json, allTopics, subscriptions, worker);
      }
      else
      {
        await ExportTopicsAsync(json, topics, null, worker);
      }

      var queuesCount = queues.Count();
      // The type is checked in the order queues, topics, subscriptions, falling back to Machine
      // for a mix. An empty input matches the first check (0 == 0) and returns Queues.
      if (asbQueues.Count == queuesCount) return SchemaType.Queues;
      if (topics.Count() == queuesCount) return SchemaType.Topics;
      if (subscriptions.Count() == queuesCount) return SchemaType.Subscriptions;
      return SchemaType.Machine;
    } // ExportQueuesToJsonAsync

    public override void SetHeader(JObject json, MachineItem machine, SchemaType schemaType)
    {
      base.SetHeader(json, machine, schemaType);
      // The tier comes from the machine given to the constructor, not from the machine argument.
      json["Tier"] = this.machine.TierHelper.Tier.ToString();
    }
  }
}
