/*
 * Lists the messaging system types the program offers, and defines the exception thrown for a type
 * that code does not handle, whose message carries the type's name.
 */
using System;
using System.Collections.Generic;
using MessageProxyLib.MQ;

namespace Evbevik.Common.Utils
{
    public static class MessagingSystemTypes
    {
        public static IEnumerable<MessagingSystemType> AvailableTypes
        {
            get
            {
                // A new array is built on each read, so no caller shares it with another.
                return new[]
                {
                    MessagingSystemType.MSMQ, MessagingSystemType.ActiveMQ, MessagingSystemType.RabbitMQ,
                    MessagingSystemType.AzureSB, MessagingSystemType.Kaf
                };
            }
        }
    }

    public class UnhandledMessagingSystemTypeException : Exception
    {
        public UnhandledMessagingSystemTypeException(MessagingSystemType systemType)
            : base("Unhandled messaging system: " + systemType)
        {
        }
    }
}
