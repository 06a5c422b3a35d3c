/*
 * Caches one session's messages and state, with flags for how complete that cache is. MessageCount
 * shows the exact list size once loading is marked done. Otherwise it shows a known lower bound
 * such as "3+" when MinimumCountThatWeKnow is positive, or "-". SetMessages swaps in a list and
 * marks it loaded in one step; AddMessage does not, so callers that add messages one by one finish
 * with NotifyMessagesLoaded.
 */
using System;
using System.Collections.Generic;
using MessageProxyLib.MQ;

namespace Evbevik.ASB
{
  public class ASBSession
  {
    public bool AreMessagesLoaded;
    public int MinimumCountThatWeKnow;
    public byte[] State;
    public bool StateLoaded;
    public string SessionId { get; set; }
    private List<IMessage> messages = new List<IMessage>();

    public ASBSession(string sessionId)
    {
      SessionId = sessionId;
    }

    public void ClearMessages()
    {
      messages.Clear();
      AreMessagesLoaded = false;
    }

    public void AddMessage(ASBMessage message)
    {
      messages.Add(message);
    }

    public string MessageCount
    {
      get
      {
        if (AreMessagesLoaded)
        {
          return this.messages.Count.ToString();
        }
        else if (MinimumCountThatWeKnow > 0)
        {
          return this.MinimumCountThatWeKnow.ToString() + "+";
        }
        return "-";
      }
    }

    /// <summary>
    /// Returns the live list, not a copy, so any change a caller makes shows up in the session.
    /// </summary>
    public List<IMessage> GetMessages()
    {
      return messages;
    }

    public void SetMessages(List<IMessage> messages)
    {
      this.messages = messages;
      this.AreMessagesLoaded = true;
    }

    public void NotifyMessagesLoaded()
    {
      this.AreMessagesLoaded = true;
    }

    public DateTime? LastMessageTimestamp
    {
      get
      {
        if (AreMessagesLoaded && messages.Count > 0)
        {
          return ((ASBMessage)messages[messages.Count - 1]).EnqueuedTimeUTC;
        }

        return null;
      }
    }
    public void ResetMessageCompression()
    {
      if (this.messages != null)
      {
        foreach (var message in this.messages)
        {
          message.ResetCompression();
        }
      }
    }
  }
}
