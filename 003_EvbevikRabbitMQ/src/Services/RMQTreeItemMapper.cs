/*
 * Turns a machine's loaded RabbitMQ data into a TreeItem hierarchy. The machine is the root, with
 * one node per vhost holding group nodes for queues, exchanges and the rest, and a static shovels
 * node last. The isForSchema flag chooses between two layouts for each vhost. The normal view adds
 * system exchanges, policy groups and dynamic shovels, while the schema view adds bindings and one
 * child node per policy. The loaded data is taken once, at construction, from the machine's
 * RMQLoadedMachine, so replacing it later does not affect an existing mapper.
 */
using System.Collections.Generic;
using System.Linq;
using Evbevik.Common;
using Evbevik.RabbitMQ.Projects;

namespace Evbevik.RabbitMQ.Services
{
  public class RMQTreeItemMapper
  {
    private RMQMachineItem machine;
    private RMQLoadedMachine loadedMachine;
    /// <summary>
    /// Chooses the schema layout over the normal layout in CreateForVhost.
    /// </summary>
    private bool isForSchema;

    public RMQTreeItemMapper(RMQMachineItem machine, bool isForSchema)
    {
      this.machine = machine;
      this.loadedMachine = machine.RMQLoadedMachine;
      this.isForSchema = isForSchema;
    }

    /// <summary>
    /// Builds a fresh tree on each call, with vhosts in LoadedVhosts order. The static shovels node
    /// is added only when StaticShovels was loaded.
    /// </summary>
    public TreeItem GetQueuesTree()
    {
      TreeItem machineTree = TreeItem.CreateForMachine(machine);

      foreach (var vhost in loadedMachine.LoadedVhosts)
        CreateForVhost(vhost, machineTree);

      if (loadedMachine.StaticShovels != null)
        AddShovels(machineTree, "Static shovels", loadedMachine.StaticShovels);

      return machineTree;
    }

    private void CreateForVhost(RMQLoadedVHost vhost, TreeItem machineTreeItem)
    {
      TreeItem vhostTree = TreeItem.CreateForRMQVHost(vhost.Vhost.Name, machine, vhost.Vhost);
      machineTreeItem.Add(vhostTree);

      AddQueues(vhostTree, vhost.Queues);
      AddExchanges("Exchanges", vhostTree, vhost.Exchanges, QueueType.RMQExchange, vhost);

      // The normal view shows system exchanges, policies and shovels. The schema view shows
      // bindings and expanded policies instead and leaves out system exchanges.
      if (!this.isForSchema)
      {
        AddExchanges("System Exchanges", vhostTree, vhost.SystemExchanges, QueueType.RMQSystemExchange, vhost);
        AddPolicies(vhostTree, vhost.Vhost);
        AddShovels(vhostTree, "Shovels", vhost.Shovels);
      }
      else
      {
        AddBindings(vhostTree, vhost.Bindings, vhost);
        AddSchemaPolicies(vhostTree, vhost.Vhost);
      }
    }

    private void AddQueues(TreeItem vhostItem, IEnumerable<RMQQueueDataInfo> queues)
    {
      TreeItem queueGroup = TreeItem.CreateForQueueingGroup("Queues", machine, QueueIcon.QueueIcon, QueueType.RMQQueue);
      vhostItem.Add(queueGroup);
      queueGroup.AddRange(queues.Select(TreeItem.CreateForQueue));
    }

    private void AddExchanges(string treeName, TreeItem vhostItem, IEnumerable<RMQExchangeDataInfo> exchanges, QueueType queueType, RMQLoadedVHost vhost)
    {
      TreeItem exchangeGroup = TreeItem.CreateForQueueingGroup(treeName, machine, QueueIcon.QueueIcon, queueType);
      vhostItem.Add(exchangeGroup);
      // Exchanges become nodes through the same factory used for queues.
      exchangeGroup.AddRange(exchanges.Select((RMQExchangeDataInfo exc) => { return AddExchange(exc, vhost); }));
    }

    private void AddBindings(TreeItem vhostItem, IEnumerable<RMQBinding> bindings, RMQLoadedVHost vhost)
    {
      // The bindings group reuses the exchange queue type, and each binding is labelled by its
      // SchemaTreeLabel.
      TreeItem bindingGroup = TreeItem.CreateForQueueingGroup("Bindings", machine, QueueIcon.QueueIcon, QueueType.RMQExchange);
      vhostItem.Add(bindingGroup);
      bindingGroup.AddRange(bindings.Select(b => TreeItem.CreateForRMQBinding(b.SchemaTreeLabel, b)));
    }

    private TreeItem AddExchange(RMQExchangeDataInfo exchange, RMQLoadedVHost vhost)
    {
      return TreeItem.CreateForQueue(exchange);
    }

    private void AddPolicies(TreeItem vhostItem, RMQVhost vhost)
    {
      TreeItem policyGroup = TreeItem.CreateForRMQAdmin(machine);
      vhostItem.Add(policyGroup);

      policyGroup.Add(TreeItem.CreateForRMQPolicies("User policies", TreeItemType.PolicyUser, vhost.UserPolicies, machine));
      // Operator policies get a node only when the vhost reports having some, while user policies
      // always get one.
      if (vhost.HasOperatorPolicies)
        policyGroup.Add(TreeItem.CreateForRMQPolicies("Operator policies", TreeItemType.PolicyOperator, vhost.OperatorPolicies, machine));
    }

    private void AddSchemaPolicies(TreeItem vhostItem, RMQVhost vhost)
    {
      TreeItem policyGroup = TreeItem.CreateForRMQAdmin(machine);
      vhostItem.Add(policyGroup);

      AddExpandedSchemaPolicies(policyGroup, "User policies", TreeItemType.PolicyUser, TreeItemType.PolicyUserItem, vhost.UserPolicies);

      if (vhost.HasOperatorPolicies)
        AddExpandedSchemaPolicies(policyGroup, "Operator policies", TreeItemType.PolicyOperator, TreeItemType.PolicyOperatorItem, vhost.OperatorPolicies);
    }

    /// <summary>
    /// Unlike AddPolicies, the group node gets no policy array, and each policy becomes its own
    /// child named after the policy.
    /// </summary>
    private void AddExpandedSchemaPolicies(TreeItem vhostItem, string name, TreeItemType groupType, TreeItemType itemType, EasyNetQ.Management.Client.Model.RawPolicy[] policies)
    {
      TreeItem policyGroup = TreeItem.CreateForRMQPolicies(name, groupType, null, machine);
      vhostItem.Add(policyGroup);

      foreach (var policy in policies)
        policyGroup.Add(TreeItem.CreateForRMQPolicy(policy.Name, itemType, policy));
    }

    private void AddShovels(TreeItem parentItem, string nodeName, RMQLoadedShovels shovels)
    {
      // A null shovel set adds no node, so a vhost or machine whose shovel list was not loaded
      // shows no shovels entry.
      if (shovels != null)
      {
        TreeItem shovelItem = TreeItem.CreateForRMQShovels(nodeName, shovels);
        parentItem.Add(shovelItem);
      }
    }
  }
}
