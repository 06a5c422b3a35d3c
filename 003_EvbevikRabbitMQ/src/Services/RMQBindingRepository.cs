/*
 * Holds one binding list, plus exchange and queue lists once SetQueues is called, and uses them to
 * resolve each binding's source and destination objects. Queries filter the list by name.
 * SetBindings replaces one request's bindings and then re-resolves every binding in the list.
 */
using EasyNetQ.Management.Client.Model;
using  Evbevik.Common;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Evbevik.RabbitMQ.Services
{
    [Serializable]
    public class RMQBindingRepository
    {
        // this is the only access to Raw bindings!
        private List<RMQBinding> bindings;
        /// <summary>
        /// Null until SetQueues runs; before then SetQueueDetailsToBindings returns without
        /// resolving anything.
        /// </summary>
        private List<RMQExchangeDataInfo> exchanges;
        private List<RMQQueueDataInfo> queues;

        public RMQBindingRepository(List<RMQBinding> bindings)
        {
            this.bindings = bindings;
        }

        private void SetQueueDetailsToBindings(RMQVhost vhost, MachineItem machine)
        {
            if (exchanges == null || queues == null)
            {
                return;
            }

            bindings.ForEach(b =>
            {
                b.SetQueueDetails(exchanges, queues, vhost, machine, this);
            });

        }

        public RMQBinding[] GetBindingsForSourceExchange(RMQExchangeDataInfo exchange)
        {
            return bindings.Where(b => b.Source == exchange.QueueName).ToArray();
        }

        public RMQBinding[] GetBindingsForExchange(RMQExchangeDataInfo exchange)
        {
            // Covers bindings where the exchange is the source or an exchange destination.
            return bindings.Where(b => b.Source == exchange.QueueName || (b.DestinationType == RMQDestinationType.Exchange && b.Destination == exchange.QueueName)).ToArray();
        }

        public IEnumerable<string> GetBoundExchangeNamesForQueue(RMQQueueDataInfo queue)
        {
            return GetBindingsForDestinationQueue(queue).Select(b => b.Source);
        }

        public IEnumerable<RMQBinding> GetBindingsForDestinationQueue(RMQQueueDataInfo queue)
        {
            // Bindings with an empty source are skipped.
            return  bindings.Where(b => b.DestinationType == RMQDestinationType.Queue && b.Destination == queue.QueueName && b.Source != "");
        }

        public void SetBindings(BindingListRequest bindingListRequest, RMQBinding[] newBindings, RMQVhost vhost)
        {
            List<RMQBinding> oldBindings = bindingListRequest.GetBindings().ToList();
            foreach (RMQBinding oldBinding in oldBindings)
            {
                // RMQBinding does not override Equals, so this removes the very instances
                // GetBindings returned from this list.
                bindings.Remove(oldBinding);
            }
            bindings.AddRange(newBindings);
            // Re-resolves every binding in the list, not only the added ones.
            SetQueueDetailsToBindings(vhost, bindingListRequest.Machine);
        }

        public void SetQueues(List<RMQExchangeDataInfo> exchanges, List<RMQQueueDataInfo> queues, RMQVhost vhost, MachineItem machine)
        {
            this.exchanges = exchanges;
            this.queues = queues;
            SetQueueDetailsToBindings(vhost, machine);
        }
    }
}
