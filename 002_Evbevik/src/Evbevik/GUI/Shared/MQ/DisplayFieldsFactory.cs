/*
 * Static creation hooks for the message and queue field repositories; each stays null until other
 * code assigns it.
 */
using MessageProxyLib.MQ;
using System;
using Evbevik.GUI.Shared.Utils;
using Evbevik.Common;

namespace Evbevik.GUI.Shared.MQ
{
    public class DisplayFieldsFactory
    {
        public static Func<IDisplayFieldRepository> CreateMessageFieldRepository;
        public static Func<IDisplayFieldRepository> CreateQueueFieldRepository;

    }


}
