/*
 * Rebuilds an Azure Service Bus namespace from exported JSON as an in-memory ASBMachineItem, which
 * takes its connection settings from the target machine. Queue fields and message time-to-live are
 * limited to what the target's tier supports. The result then feeds schema comparison.
 * GetDifferences compares the fields that can be changed separately from those that cannot, and
 * CreateObjectAsync and UpdateObjectAsync push items to the target through a broker service
 * created on the first call. RenameQueue and PrepareImportedItemsBeforeCompare point subscriptions
 * at a new parent topic. The field lists are derived from ASBSchemaExporter's, so both sides read
 * and write the same properties.
 */
using Evbevik.ASB;
using Evbevik.ASB.Services;
using Evbevik.ASB.Internal;
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.GUI.Shared.Services;
using MQExplorer.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MQExplorer.Schema.Specific
{
  public class ASBSchemaImporter : BaseSchemaImporter
  {
    /// <summary>
    /// Exposes a subscription's RulesJson as a string field named "Filters". It appears only in the
    /// changeable subscription fields, so a difference in rules counts as a change that can be
    /// applied.
    /// </summary>
    public static readonly DisplayableField RulesJsonField = new LambdaField<ASBSubscriptionInfo>("Filters", typeof(string), q => q.RulesJson, (q, value) => q.RulesJson = (string)value);

    /// <summary>
    /// Created in the constructor, filled by ImportFromJson and named by SetMachineName, so this
    /// one instance is what every import returns.
    /// </summary>
    private ASBMachineItem importedMachine;
    private IASBBrokerService brokerService;
    /// <summary>
    /// Supplies the tier limits used when importing and comparing.
    /// </summary>
    private ASBMachineItem targetMachine;

    public ASBSchemaImporter(ASBMachineItem targetMachine)
    {
      this.targetMachine = targetMachine;
      // Only transport, connection string and connection type are copied from the target. The tier
      // is set later from the JSON.
      importedMachine = new ASBMachineItem()
      {
        TransportType = targetMachine.TransportType,
        ConnectionString = targetMachine.ConnectionString,
        ConnectionType = targetMachine.ConnectionType
      };
    }

    public override MachineItem ImportFromJson(JObject json)
    {
      ASBLoadedMachine loadedMachine = new ASBLoadedMachine();

      var tierString = (string)json["Tier"];
      ASBTier tier = ASBTier.Standard;
      // Parsing ignores case, so "standard" matches ASBTier.Standard.
      Enum.TryParse(tierString, true, out tier);
      importedMachine.SelectedTier = tier;

      // GetArray comes from the base class. ImportQueues and ImportTopics return an empty list
      // when the array is null.
      loadedMachine.Queues = ImportQueues(GetArray(json,"Queues"));
      loadedMachine.Topics = ImportTopics(GetArray(json,"Topics"));

      importedMachine.LoadedMachine = loadedMachine;
      return importedMachine;
    }

    /// <summary>
    /// The full queue field list minus the fields the basic tier does not allow. It is also the
    /// base for ChangeableBasicQueueFields.
    /// </summary>
    private static List<DisplayableField> BasicQueueFields = ASBSchemaExporter.QueueFields
      .Except(ASBQueueFieldFactory.FieldsNotAllowedInBasicTier).ToList();

    private List<ASBQueueDataInfo> ImportQueues(JArray json)
    {
      var result = new List<ASBQueueDataInfo>();
      if (json != null)
      {
        // The field set follows the target machine's tier, not the tier recorded in the JSON.
        var queueFields = targetMachine.TierHelper.SupportsFullQueueProperties ? ASBSchemaExporter.QueueFields : BasicQueueFields;
        foreach (var obj in json)
        {
          result.Add(CreateQueueFromJSON(obj, importedMachine, queueFields));
        }
      }
      return result;
    }

    private ASBQueueDataInfo CreateQueueFromJSON(JToken json, MachineItem machine, List<DisplayableField> queueFields)
    {
      string name = GetString(json, "Name");
      // The description starts with only the name. ImportProperties then copies each listed field
      // from the JSON onto the queue.
      var q = new ASBQueueDataInfo(name, machine, new SerializableQueueDescription(name));
      ImportProperties(json, q, queueFields);
      if (q.QueueDescription.DefaultMessageTimeToLive > targetMachine.TierHelper.MaxMessageTTL)
      {
        // The imported message time-to-live is not allowed for the target tier,
        // so it is capped to the maximum the tier accepts.
        q.QueueDescription.DefaultMessageTimeToLive = targetMachine.TierHelper.MaxMessageTTL;
      }
      return q;
    }

    private List<ASBTopicDataInfo> ImportTopics(JArray json)
    {
      var result = new List<ASBTopicDataInfo>();
      if (json != null)
      {
        foreach (var obj in json)
        {
          result.Add(CreateTopicFromJSON(obj, importedMachine));
        }
      }
      return result;
    }

    private ASBTopicDataInfo CreateTopicFromJSON(JToken json, MachineItem machine)
    {
      string name = GetString(json, "Name");
      var t = new ASBTopicDataInfo(name, machine, new SerializableTopicDescription(name));
      // Topics use the full field list whatever the tier.
      ImportProperties(json, t, ASBSchemaExporter.TopicFields);
      t.LoadedSubscriptions = new List<ASBSubscriptionInfo>();
      var jsonSubs = (JArray)json["Subscriptions"];
      foreach (var jsonSub in jsonSubs)
      {
        // Each subscription is built with this topic as its parent, and its description uses the
        // topic's AzurePath.
        t.LoadedSubscriptions.Add(CreateSubscriptionFromJson(jsonSub, machine, t));
      }
      
      return t;
    }

    private ASBSubscriptionInfo CreateSubscriptionFromJson(JToken json, MachineItem machine, ASBTopicDataInfo topic)
    {
      string name = GetString(json, "Name");
      var subs = new ASBSubscriptionInfo(machine, new SerializableSubscriptionDescription(topic.AzurePath, name), topic);
      ImportProperties(json, subs, ASBSchemaExporter.SubscriptionFields);

      var jsonRules = (JArray)json["Rules"];
      // A "Rules" key that is missing leaves rules null, and the subscription then gets a single
      // default rule. This matches the exporter, which leaves the key out when RulesJson is null.
      var rules = jsonRules?.ToObject<IEnumerable<ASBRuleInfo>>().ToList();
      if (rules == null)
      {
        rules = new List<ASBRuleInfo> { ASBRuleInfo.CreateDefaultRule() };
      }
      subs.ApplyRules(rules);
      return subs;
    }

    public override async Task CreateObjectAsync(MachineItem targetMachine, TreeItem treeItem, IWorker worker)
    {
      if (!treeItem.IsQueue)
        throw new SchemaComparisonException($"Invalid type to be created: {treeItem.TreeLabel} - {treeItem.ItemType}");

      // The broker service is built from the target of the first call and reused for every later
      // create or update.
      if (brokerService == null)
        brokerService = ServiceFactoryRepository.Instance.GetASBBrokerService((ASBMachineItem) targetMachine);

      worker.ReportProgress("Creating: " + treeItem.TreeLabel);
      var queue = treeItem.Queue;
      switch (queue.QueueType)
      {
        case QueueType.ASBQueue:
          await brokerService.CreateQueueAsync((ASBQueueDataInfo) queue);
          break;
        case QueueType.ASBTopic:
          await brokerService.CreateTopicAsync((ASBTopicDataInfo) queue);
          break;
        case QueueType.ASBSubscription:
          var subscription = (ASBSubscriptionInfo) queue;
          // The subscription's rules are fetched first and passed along with it, so the
          // subscription is created together with its rules.
          await brokerService.CreateSubscriptionAsync(subscription, await brokerService.GetRulesAsync(subscription));
          break;
        default:
          throw new SchemaComparisonException($"Invalid type to be created: {treeItem.TreeLabel} - {treeItem.ItemType}");
      }
    }

    public override void RenameQueue(QueueDataInfo queue, string newName)
    {
      // A queue only changes its description path. Types other than queue, topic and subscription
      // are left unchanged.
      if (queue.QueueType == QueueType.ASBQueue)
      {
        var q = (ASBQueueDataInfo)queue;
        q.QueueDescription.Path = newName;
      }
      else if (queue.QueueType == QueueType.ASBTopic)
      {
        var t = (ASBTopicDataInfo)queue;
        t.TopicDescription.Path = newName;
        // Both the description path and AzurePath change, and each loaded subscription is then
        // re-pointed so it refers to the renamed topic.
        t.AzurePath = newName;
        foreach (var s in t.LoadedSubscriptions)
        {
          s.SetNewParentTopic(t);
        }
      } else if (queue.QueueType == QueueType.ASBSubscription)
      {
        var s = (ASBSubscriptionInfo)queue;
        s.SubsDescription.Name = newName;
      }
    }

    public override async Task UpdateObjectAsync(MachineItem targetMachine, SchemaChange change, IWorker worker)
    {
      TreeItem treeItem = change.Item;
      if (!treeItem.IsQueue)
        throw new SchemaComparisonException($"Invalid type to be updated: {treeItem.TreeLabel} - {treeItem.ItemType}");

      if (brokerService == null)
        brokerService = ServiceFactoryRepository.Instance.GetASBBrokerService((ASBMachineItem)targetMachine);

      worker.ReportProgress("Updating: " + treeItem.TreeLabel);
      var queue = treeItem.Queue;
      switch (queue.QueueType)
      {
        case QueueType.ASBQueue:
          await brokerService.UpdateQueueAsync((ASBQueueDataInfo)queue);
          break;
        case QueueType.ASBTopic:
          await brokerService.UpdateTopicAsync((ASBTopicDataInfo)queue);
          break;
        case QueueType.ASBSubscription:
          var subscription = (ASBSubscriptionInfo)queue;
          await brokerService.UpdateSubscriptionAsync(subscription, await brokerService.GetRulesAsync(subscription));
          break;
        default:
          throw new SchemaComparisonException($"Invalid type to be updated: {treeItem.TreeLabel} - {treeItem.ItemType}");
      }
    }

    /// <summary>
    /// Queue fields that are compared separately from the changeable ones, through the false flag
    /// in GetDifferences.
    /// </summary>
    private static List<DisplayableField> NonChangeableQueueFields = new List<DisplayableField>
    {
      ASBQueueFieldFactory.EnablePartitioning, 
      ASBQueueFieldFactory.RequiresDuplicateDetection, 
      ASBQueueFieldFactory.RequiresSession
    };
    private static List<DisplayableField> ChangeableFullQueueFields = ASBSchemaExporter.QueueFields.Except(NonChangeableQueueFields).ToList();
    private static List<DisplayableField> ChangeableBasicQueueFields = BasicQueueFields.Except(NonChangeableQueueFields).ToList();

    private static List<DisplayableField> NonChangeableTopicFields = new List<DisplayableField>
    {
      ASBTopicFieldFactory.EnablePartitioning, 
      ASBTopicFieldFactory.RequiresDuplicateDetection, 
    };
    private static List<DisplayableField> ChangeableTopicFields = ASBSchemaExporter.TopicFields.Except(NonChangeableTopicFields).ToList();

    private static List<DisplayableField> NonChangeableSubsFields = new List<DisplayableField>
    {
      ASBSubscriptionFieldFactory.RequiresSession
    };
    /// <summary>
    /// Subscription fields minus RequiresSession, plus the rules field, so a rule difference is
    /// reported as changeable.
    /// </summary>
    private static List<DisplayableField> ChangeableSubsFields = ASBSchemaExporter.SubscriptionFields.Except(NonChangeableSubsFields).Union(new DisplayableField[] { RulesJsonField }).ToList();

    public override SchemaChange GetDifferences(TreeItem importedItem, TreeItem currentItem)
    {
      // Stays null when the imported item is missing or is not a queue.
      SchemaChange change = null;
      if (importedItem != null && importedItem.IsQueue)
      {
        List<DisplayableField> changeableFields;
        List<DisplayableField> notChangeableFields;

        if (importedItem.Queue.QueueType == QueueType.ASBQueue)
        {
          changeableFields = targetMachine.TierHelper.SupportsFullQueueProperties ? ChangeableFullQueueFields : ChangeableBasicQueueFields;
          notChangeableFields = NonChangeableQueueFields;
        }
        else if (importedItem.Queue.QueueType == QueueType.ASBTopic)
        {
          changeableFields = ChangeableTopicFields;
          notChangeableFields = NonChangeableTopicFields;
        }
        else
        {
          changeableFields = ChangeableSubsFields;
          notChangeableFields = NonChangeableSubsFields;
        }

        // The changeable fields are compared first. The second call adds the fields that cannot be
        // changed to the same change object.
        change = SchemaComparer.CompareFields(importedItem, currentItem, changeableFields, true);
        change = SchemaComparer.CompareFields(importedItem, currentItem, notChangeableFields, false, change);
      }

      return change;
    }

    public override void PrepareImportedItemsToWorkOnTarget(ComparedTreeItem comparison, TreeItem targetRoot, QueueDataInfo additionalTargetQueue)
    {
    }

    public override void SetMachineName(string name)
    {
      importedMachine.MachineName = name;
    }

    public override async Task LoadMissingDataAsync(IBrokerService machineService, MachineItem machine, TreeItem startComparingFromThisItem, IWorker worker)
    {
      ASBLoadedMachine loadedMachine = ((ASBMachineItem)machine).ASBLoadedMachine;

      // Finds every subscription under the starting item, including subqueues, and loads their
      // properties in one batch so the rules exist before comparing. The call is skipped when
      // there are none.
      var subsQueues = startComparingFromThisItem.GetAllQueuesAndSubqueues().Where(q => q.QueueType == QueueType.ASBSubscription).ToArray();
      if (subsQueues.Length > 0)
      {
        worker.ReportProgress("Loading subscription rules");
        await machineService.LoadMultiQueuePropertiesAsync(subsQueues, worker);
      }
    }

    public override string TextThatCanBeExcluded()
    {
      return "Subscriptions";
    }

    public override bool CanItemBeExcluded(TreeItem importedItem)
    {
      // Subscriptions are the only items that can be excluded. A null item gives false.
      return importedItem?.QueueType == QueueType.ASBSubscription;
    }

    public override void PrepareImportedItemsBeforeCompare(TreeItem importedItem, TreeItem targetRoot, QueueDataInfo additionalTargetQueue)
    {
      // Runs only when the target root is a topic. For example, importing subscription S from
      // topic A onto target topic B makes B the parent of S. An imported topic recurses into its
      // children so each of its subscriptions is moved the same way.
      if (importedItem != null && targetRoot.IsQueue && targetRoot.QueueType == QueueType.ASBTopic)
      {
        if (importedItem.QueueType == QueueType.ASBSubscription)
        {
          var s = (ASBSubscriptionInfo)importedItem.Queue;
          var t = (ASBTopicDataInfo)targetRoot.Queue;
          s.SetNewParentTopic(t);
        } else if (importedItem.QueueType == QueueType.ASBTopic)
        {
          foreach (TreeItem c in importedItem.GetChildItems())
            PrepareImportedItemsBeforeCompare(c, targetRoot, additionalTargetQueue);
        }
      }
    }

  } // class ASBSchemaImporter
}
