/*
 * Holds what was loaded for one vhost: its queues, its exchanges split into a user list, a system
 * list and a combined list, its bindings and its dynamic shovels. RMQLoadedShovels can only be
 * built through its two factories. Each factory filters one shared shovel list by type and sorts
 * the result by name.
 */
using System.Collections.Generic;
using System.Linq;
using EasyNetQ.Management.Client.Model;
using Evbevik.Common;
using Evbevik.RabbitMQ.Services;

namespace Evbevik.RabbitMQ.Projects
{
  public class RMQLoadedVHost
  {
    public RMQVhost Vhost;
    public RMQLoadedShovels Shovels;

    public List<RMQQueueDataInfo> Queues = new List<RMQQueueDataInfo>();
    public List<RMQExchangeDataInfo> Exchanges = new List<RMQExchangeDataInfo>();
    public List<RMQExchangeDataInfo> SystemExchanges = new List<RMQExchangeDataInfo>();

    public List<RMQExchangeDataInfo> AllExchanges = new List<RMQExchangeDataInfo>();

    public List<RMQBinding> Bindings = new List<RMQBinding>();

    public RMQLoadedVHost(RMQVhost vhost)
    {
      this.Vhost = vhost;
    }

    /// <summary>
    /// Builds the wrapper from a vhost name alone, with no other vhost data set.
    /// </summary>
    public RMQLoadedVHost(string name)
    {
      this.Vhost = new RMQVhost() { Vhost = new Vhost() { Name = name } };
    }
  }

  public class RMQLoadedShovels
  {
    public List<Shovel> Shovels;
    public ShovelType Type;
    //VHost is valid only for dynamic shovels
    public string Vhost;

    private RMQLoadedShovels(List<Shovel> shovels, ShovelType type)
    {
      this.Shovels = shovels; this.Type = type;
    }

    /// <summary>
    /// Returns null when no shovel list was given. Otherwise it keeps the dynamic shovels whose
    /// Vhost matches the name, so a vhost with none gets an empty list, not null.
    /// </summary>
    public static RMQLoadedShovels CreateForVHost(string vhost, IEnumerable<Shovel> allShovels)
    {
      if (allShovels == null)
        return null;

      return new RMQLoadedShovels
        (
        allShovels?.Where(shovel => shovel.Type == ShovelType.Dynamic && shovel.Vhost == vhost).OrderBy(shovel => shovel.Name)?.ToList(), ShovelType.Dynamic
        )
      { Vhost = vhost };
    }

    /// <summary>
    /// Works like CreateForVHost but keeps the static shovels, and Vhost is left null.
    /// </summary>
    public static RMQLoadedShovels CreateForStaticShovels(IEnumerable<Shovel> allShovels)
    {
      if (allShovels == null)
        return null;

      return new RMQLoadedShovels
        (
        allShovels?.Where(shovel => shovel.Type == ShovelType.Static).OrderBy(shovel => shovel.Name)?.ToList(), ShovelType.Static
        );
    }
  }
}
