/*
 * Builds the exception raised when published messages come back unrouted, with a message stating
 * how many returned and under which distinct routing keys.
 */
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.Common.Utils;
using Evbevik.RabbitMQ.Properties;
using MessageProxyLib.LogManager;
using MessageProxyLib.MQ;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Evbevik.RabbitMQ.Services;

public class UndeliverableMessagesException(List<BasicReturnEventArgs> returnedMessages)
      : Exception(GetErrorMessage(returnedMessages)) {

   /// <summary>
   /// Three returns with keys a, a, b give "3 messages didn't have matching binding and were not
   /// delivered to any queue. Routing keys: a, b".
   /// </summary>
   private static string GetErrorMessage(List<BasicReturnEventArgs> returnedMessages) {
      var messageCount = returnedMessages.Count == 1
          ? "1 message didn't have matching binding and was not delivered to any queue."
          : $"{returnedMessages.Count} messages didn't have matching binding and were not delivered to any queue.";
      var routingKeys = returnedMessages
          .Select(m => m.RoutingKey)
          .Distinct()
          .ToList();
      return messageCount + (routingKeys.Count() == 1
          ? $" Routing key: {routingKeys[0]}"
          : $" Routing keys: {string.Join(", ", routingKeys)}");
   }

}
