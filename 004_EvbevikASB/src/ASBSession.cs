/*
 * Caches the messages read for one session together with its state. It reports a message count
 * that is exact once loading has been marked complete and a lower bound before that.
 */
using System;
using System.Collections.Generic;
using MessageProxyLib.MQ;

namespace Evbevik.ASB
{
    public class ASBSession
    {
        public string SessionId { get; set; }
        public bool AreMessagesLoaded;
        public int MinimumCountThatWeKnow;
        public byte[] State;

        private List<IMessage> messages = new List<IMessage>();

        public ASBSession(string sessionId)
        {
            this.SessionId = sessionId;
        }

        public void ClearMessages()
        {
            messages.Clear();
            AreMessagesLoaded = false;
        }

        /// <summary>
        /// Adding does not mark the session as loaded. NotifyMessagesLoaded must be called after
        /// the last add for MessageCount to show the exact count.
        /// </summary>
        public void AddMessage(ASBMessage message)
        {
            messages.Add(message);
        }

        /// <summary>
        /// Example: if not loaded and MinimumCountThatWeKnow is 5, it gives "5+"; if loaded with
        /// three messages, it gives "3"; if not loaded and no minimum is known, it gives "-".
        /// </summary>
        public string MessageCount
        {
            get
            {
                if (AreMessagesLoaded)
                {
                    return messages.Count.ToString();
                }
                else
                {
                    if (MinimumCountThatWeKnow > 0)
                    {
                        return MinimumCountThatWeKnow + "+";
                    }
                    else
                    {
                        return "-";
                    }
                }
            }
        }

        public List<IMessage> GetMessages()
        {
            return messages;
        }

        /// <summary>
        /// Keeps the caller's list instance rather than a copy, so later changes to that list show
        /// up here.
        /// </summary>
        public void SetMessages(List<IMessage> messages)
        {
            this.messages = messages;
            AreMessagesLoaded = true;
        }

        public void NotifyMessagesLoaded()
        {
            AreMessagesLoaded = true;
        }

        public DateTime? LastMessageTimestamp
        {
            get
            {
                if (AreMessagesLoaded && messages.Count>0)
                {
                    // Casts the last element to ASBMessage, so any list given to SetMessages must
                    // end with an ASBMessage or the cast throws.
                    return ((ASBMessage) messages[messages.Count - 1]).EnqueuedTimeUTC;
                }
                else
                {
                    return null;
                }
            }
        }

        public void ResetMessageCompression()
        {
            // Guards against a null list, which SetMessages can store.
            if (messages != null)
            {
                foreach (var message in messages)
                {
                    message.ResetCompression();
                }
            }
        }
    }
}
