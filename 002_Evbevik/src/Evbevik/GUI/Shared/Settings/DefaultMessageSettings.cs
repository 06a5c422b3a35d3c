/*
 * Default values applied to new messages. A general settings object nests a separate set of
 * queue-delivery defaults and uses UTF-8 for the body text unless it is changed.
 */
using Evbevik.GUI.Shared.MessageViews;
using System;

namespace Evbevik.GUI.Shared.Settings
{
    public class DefaultMessageSettings
    {
        public DefaultMSMQMessageSettings MSMQ = new DefaultMSMQMessageSettings();
        public BodyTextEncoding TextEncoding = BodyTextEncoding.UTF8;
        public string BodyViewTabName;
    }

    public class DefaultMSMQMessageSettings
    {
        /// <summary>
        /// Stored as ticks of uint.MaxValue seconds (4294967295 s, about 136 years), so the default
        /// lifetime is effectively unbounded.
        /// </summary>
        public long TimeToBeReceived = TimeSpan.FromSeconds(uint.MaxValue).Ticks;
        public bool Recoverable = true;
        public bool UseDeadLetter = true;
        public bool UseJournal = true;
        public MessagePriority Priority;
        public int BodyType = 8;
        public bool UseTracing;
    }
}
