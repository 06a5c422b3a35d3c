/*
 * Marks exchanges and queues that take part in dead-lettering. All flags are cleared first.
 * Exchanges named by a queue's x-dead-letter-exchange argument or by any policy's
 * dead-letter-exchange definition are then marked. Bindings are followed out of each marked
 * exchange, marking destination queues and recursing into destination exchanges that were not yet
 * marked.
 */
using System.Collections.Generic;
using System.Linq;
using EasyNetQ.Management.Client.Model;

namespace Evbevik.RabbitMQ.Services
{
    public static class RMQDeadletterService
    {
        public static void DetermineDeadletters(List<RMQQueueDataInfo> queues, List<RMQExchangeDataInfo> exchanges, RawPolicy[] policies, RMQBindingRepository bindings)
        {
            // Clearing first keeps marks from an earlier run from surviving.
            queues.ForEach(q => q.SetDeadletter(false));
            exchanges.ForEach(q => q.SetDeadletter(false));

            foreach (var queue in queues)
            {
                if(queue.Arguments.ContainsKey("x-dead-letter-exchange"))
                {
                    // A non-string argument value gives null here.
                    string deadletterExchange = queue.Arguments["x-dead-letter-exchange"] as string;
                    foreach (var exchange in exchanges.Where(ex => ex.QueueName == deadletterExchange))
                    {
                        exchange.SetDeadletter(true);
                    }
                }
            }

            // Every policy counts, whatever its pattern or ApplyTo; the array must not be null.
            foreach(var policy in policies)
            {
                if (policy.Definition.ContainsKey("dead-letter-exchange"))
                {
                    string deadletterExchange = policy.Definition["dead-letter-exchange"] as string;
                    foreach (var exchange in exchanges.Where(ex => ex.QueueName == deadletterExchange))
                    {
                        exchange.SetDeadletter(true);
                    }
                }
            }

            // if an exchange is a deadletter, we also try and find all the exchanges that it passes to.
            foreach(RMQExchangeDataInfo exchange in exchanges.Where(ex => ex.IsDeadletter))
            {
                DetermineDestinationDeadletters(exchange, queues, exchanges, bindings);
            }
        }

        private static void DetermineDestinationDeadletters(RMQExchangeDataInfo deadLetterExchange, List<RMQQueueDataInfo> queues, List<RMQExchangeDataInfo> exchanges, RMQBindingRepository bindings)
        {
            // Only bindings whose source is this exchange are followed.
            RMQBinding[] deadletterExchangeBindings = bindings.GetBindingsForSourceExchange(deadLetterExchange);

            foreach(RMQBinding binding in deadletterExchangeBindings)
            {
                string bindingDestination = binding.Destination;
                if(binding.DestinationType == RMQDestinationType.Queue)
                {
                    foreach (RMQQueueDataInfo queue in queues.Where(q => bindingDestination == q.QueueName))
                    {
                        queue.SetDeadletter(true);
                    }
                } else
                {
                    // Example: with exchange A bound to B and B bound back to A, A is already
                    // marked, so B is marked and walked, and the binding back to A stops there.
                    foreach (RMQExchangeDataInfo exchange in exchanges.Where(ex => bindingDestination == ex.QueueName))
                    {
                        if (!exchange.IsDeadletter)
                        {
                            exchange.SetDeadletter(true);
                            // we recurse if we haven't already set this exchange to be a deadletter, as otherwise we can get into an infinite loop
                            DetermineDestinationDeadletters(exchange, queues, exchanges, bindings);
                        }
                    }
                }
            }
        }
    }
}
