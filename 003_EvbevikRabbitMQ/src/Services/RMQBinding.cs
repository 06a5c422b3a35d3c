/*
 * RMQBinding mirrors the management API Binding and converts both ways, mapping the destination
 * type between the strings "queue"/"exchange" and the enum. It also holds links to resolved source
 * and destination objects, which SetQueueDetails fills for tree display. ApplyNewTargetQueue
 * rewrites names when a binding taken from one object is applied to another. BindingListRequest
 * names one exchange or queue and which field is fixed. It sends loading to the broker service,
 * and reading and replacing to the object's binding repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evbevik.Common;
using EasyNetQ.Management.Client.Model;
using System.Xml.Schema;
using RabbitMQ.Client;
using System.Xml.Serialization;
using Evbevik.RabbitMQ.Projects;

namespace Evbevik.RabbitMQ.Services
{
    [Serializable]
    public class RMQBinding
    {
        public string Source { get; set; }
        public string Vhost { get; set; }
        public string Destination { get; set; }
        public RMQDestinationType DestinationType { get; set; }
        public string RoutingKey { get; set; }
        public InputArguments Arguments { get; set; }
        public string PropertiesKey { get; set; }

        /// <summary>
        /// Not written to XML. ApplyNewTargetQueue compares names against ExportedFrom and uses
        /// ExportedFromType to decide which side of the binding to rewrite.
        /// </summary>
        [XmlIgnore] public string ExportedFrom { get; set; }
        [XmlIgnore] public RMQDestinationType ExportedFromType { get; set; }


        /// <summary>
        /// Example: source "amq.topic", destination "orders" of type Queue and key "order.*" give
        /// "amq.topic =&gt; orders (Queue), RK: order.*".
        /// </summary>
        public string SchemaTreeLabel => $"{Source} => {Destination} ({DestinationType}), RK: {RoutingKey}";

        public static RMQBinding CreateFromNative(Binding binding)
        {
            return new RMQBinding()
            {
                Source = binding.Source,
                Vhost = binding.Vhost,
                Destination = binding.Destination,
                DestinationType = binding.DestinationType == "queue" ? RMQDestinationType.Queue : RMQDestinationType.Exchange,
                RoutingKey = binding.RoutingKey,
                Arguments = binding.Arguments,
                PropertiesKey = binding.PropertiesKey
            };
        }
        

        public Binding GetNative()
        {
            return new Binding()
            {
                Source = Source,
                Vhost = Vhost,
                Destination = Destination,
                DestinationType = DestinationType == RMQDestinationType.Queue ? "queue" : "exchange",
                RoutingKey = RoutingKey,
                Arguments = Arguments,
                PropertiesKey = PropertiesKey
            };
        }

        /// <summary>
        /// Null until SetQueueDetails runs; the display properties below fall back to plain names
        /// and default icons while they are unset.
        /// </summary>
        public RMQExchangeDataInfo SourceExchange;
        public RMQBaseQueueDataInfo DestinationQueue;

        public string FullSourceName => SourceExchange == null ? Source : SourceExchange.DisplayName + SourceExchange.SuffixForTree;

        public QueueIcon SourceIcon => SourceExchange == null ? QueueIcon.ERROR : SourceExchange.DefaultIcon;

        /// <summary>
        /// Without a resolved destination the icon is a classic queue's, even when the destination
        /// is an exchange.
        /// </summary>
        public QueueIcon DestinationIcon => DestinationQueue == null ? QueueIcon.QUEUE_CLASSIC : DestinationQueue.DefaultIcon;

        public string FullDestinationName
        {
            get
            {
                if (DestinationQueue == null)
                {
                    return Destination;
                }
                else
                {
                    // DestinationQueue can hold an exchange, since SetQueueDetails stores an
                    // RMQExchangeDataInfo there for exchange destinations; exchanges get their
                    // tree suffix and queues the fixed text " (queue)".
                    if (DestinationType == RMQDestinationType.Exchange)
                    {
                        return DestinationQueue.DisplayName + DestinationQueue.SuffixForTree;
                    }
                    else
                    {
                        return DestinationQueue.DisplayName + " (queue)";
                    }
                }
            }
        }

        public bool IsQueueIncludedInBinding(QueueDataInfo queue)
        {
            // An exchange is included as the source or as an exchange destination. A queue or
            // stream is included only as a queue destination, and any other type never is.
            if (queue.QueueType == QueueType.EXCHANGE)
            {
                return Source == queue.QueueName || (DestinationType == RMQDestinationType.Exchange && Destination == queue.QueueName);
            } else if (QueueTypeService.IsRMQQueueOrStream(queue.QueueType))
            {
                return DestinationType == RMQDestinationType.Queue && Destination == queue.QueueName;
            } else
            {
                return false;
            }
        }

        public void SetQueueDetails(List<RMQExchangeDataInfo> vhostExchanges, List<RMQQueueDataInfo> vhostQueues, RMQVhost vhost, MachineItem machine, RMQBindingRepository bindings)
        {
            // Matches by DisplayName. When no exchange has the name, a Direct placeholder is built
            // so the display properties still have an object; it is not added to the list.
            SourceExchange = vhostExchanges.Find(ex => ex.DisplayName == this.Source) ??
                             new RMQExchangeDataInfo(Source, vhost, machine, RMQExchangeType.Direct, QueueType.EXCHANGE, bindings);
            if (DestinationType == RMQDestinationType.Exchange)
            {
                DestinationQueue = vhostExchanges.Find(ex => ex.DisplayName == this.Destination) ??
                                   new RMQExchangeDataInfo(Destination, vhost, machine, RMQExchangeType.Direct, QueueType.EXCHANGE, bindings);
            }
            else
            {
                // A missing destination queue gets a Classic placeholder in the same way.
                DestinationQueue = vhostQueues.Find(q => q.DisplayName == this.Destination) ?? new RMQQueueDataInfo(Destination, vhost, RMQQueueSubtype.Classic, machine, bindings);
            }
        }

        /// <summary>
        /// Returns true when at least one name was rewritten; a kind mismatch between the exported
        /// object and the target returns false and changes nothing.
        /// </summary>
        public bool ApplyNewTargetQueue(QueueDataInfo targetQueue)
        {
            bool exported = false;

            if ((ExportedFromType == RMQDestinationType.Exchange && QueueTypeService.IsRMQQueueOrStream(targetQueue.QueueType)) || (ExportedFromType == RMQDestinationType.Queue && targetQueue.QueueType == QueueType.EXCHANGE))
            {
                // can't apply if types are different
                return false;
            }

            // if the exported target was an exchange, and we have selected a queue, we need to change source
            // if the target was a queue, then the new target must also be a queue and it's the target that's changed
            if (ExportedFromType == RMQDestinationType.Exchange)
            {
                // Both checks run, so an exchange bound to itself has its source and destination
                // renamed together.
                if (Source == ExportedFrom)
                {
                    Source = targetQueue.QueueName;
                    exported = true;
                }

                if (DestinationType == RMQDestinationType.Exchange && Destination == ExportedFrom)
                {
                    Destination = targetQueue.QueueName;
                    exported = true;
                }
            }

            else if (DestinationType == RMQDestinationType.Queue && Destination == ExportedFrom)
            {
                Destination = targetQueue.QueueName;
                exported = true;
            }

            return exported;
        }
    }

    public class BindingListRequest
    {
        private RMQBaseQueueDataInfo rmqObject;
        public RMQMachineItem Machine;
        public string Vhost;
        public BindingListWhichFieldIsFixed WhichFieldIsFixed;

        public BindingListRequest(RMQBaseQueueDataInfo rmqObject, BindingListWhichFieldIsFixed whichFieldIsFixed)
        {
            this.rmqObject = rmqObject;
            // The object's machine must be an RMQMachineItem, or this cast throws.
            Machine = (RMQMachineItem)rmqObject.Machine;
            Vhost = rmqObject.VHostName;
            WhichFieldIsFixed = whichFieldIsFixed;
        }

        /// <summary>
        /// The default exchange is recognised only by the display name "(AMQP default)".
        /// </summary>
        public bool IsDefaultExchange => IsExchange && Exchange.QueueName == "(AMQP default)";

        /// <summary>
        /// With SOURCE fixed the request is treated as an exchange whatever the object's type, so
        /// the object must then be an RMQExchangeDataInfo for the Exchange cast.
        /// </summary>
        public bool IsExchange => WhichFieldIsFixed == BindingListWhichFieldIsFixed.SOURCE || rmqObject.QueueType == QueueType.EXCHANGE;

        public RMQExchangeDataInfo Exchange => (RMQExchangeDataInfo)rmqObject;

        private RMQQueueDataInfo Queue => (RMQQueueDataInfo)rmqObject;

        public RMQBaseQueueDataInfo BaseQueue => rmqObject;

        public DisplayableField[] GetDisplayFields()
        {
            if (IsExchange)
            {
                return RMQBindingFieldFactory.GetFieldsForExchangeType(Exchange.ExchangeType);
            }
            else
            {
                return RMQBindingFieldFactory.GetFieldsForQueue();
            }
        }

        /// <summary>
        /// Asks the broker, whereas GetBindings reads the locally held repository.
        /// </summary>
        public RMQBinding[] LoadBindings(RMQBrokerService brokerService)
        {

            if (IsExchange)
            {
                return brokerService.GetBindingsForExchange(Exchange);
            }
            else
            {
                return brokerService.GetBindingsForQueue(Queue);
            }
        }

        public RMQBinding[] GetBindings()
        {
            if (IsExchange)
            {
                return Exchange.Bindings.GetBindingsForExchange(Exchange);
            }
            else
            {
                // The repository leaves out bindings with an empty source.
                return Queue.Bindings.GetBindingsForDestinationQueue(Queue).ToArray();
            }
            
        }

        public bool AreEqual(BindingListRequest otherRequest)
        {
            if (otherRequest == null) return false;
            // Two requests are equal when they fix the same field for objects with the same Path.
            return WhichFieldIsFixed == otherRequest.WhichFieldIsFixed && rmqObject.Path == otherRequest.rmqObject.Path;
        }

        public void SetBindings(RMQBinding[] newBindings, RMQVhost vhost)
        {
            // The repository removes what GetBindings returns for this request, adds the new
            // bindings and re-resolves every binding.
            rmqObject.Bindings.SetBindings(this, newBindings, vhost);
        }

        public bool IsForThisQueue(string name)
        {
            return rmqObject != null && rmqObject.QueueName == name;
        }
    }
}
