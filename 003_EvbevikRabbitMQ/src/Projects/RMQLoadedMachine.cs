/*
 * Holds the data loaded from one RabbitMQ machine: its vhosts, the management overview and the
 * static shovels. The two getters gather the per-vhost lists, in vhost order, into new lists.
 */
using System.Collections.Generic;
using EasyNetQ.Management.Client.Model;
using Evbevik.Common;
using Evbevik.RabbitMQ.Services;

namespace Evbevik.RabbitMQ.Projects
{
  public class RMQLoadedMachine : ILoadedMachine
  {
    public List<RMQLoadedVHost> LoadedVhosts = new List<RMQLoadedVHost>();
    public Overview Overview;
    public RMQLoadedShovels StaticShovels;

    public List<RMQQueueDataInfo> GetAllQueues()
    {
      List<RMQQueueDataInfo> allQueues = new List<RMQQueueDataInfo>();
      LoadedVhosts.ForEach((vhost) => { allQueues.AddRange(vhost.Queues); });
      return allQueues;
    }

    /// <summary>
    /// Collects only each vhost's Exchanges list, so system exchanges are left out.
    /// </summary>
    public List<RMQExchangeDataInfo> GetAllExchanges()
    {
      List<RMQExchangeDataInfo> allExchanges = new List<RMQExchangeDataInfo>();
      LoadedVhosts.ForEach((vhost) => { allExchanges.AddRange(vhost.Exchanges); });
      return allExchanges;
    }
  }
}
