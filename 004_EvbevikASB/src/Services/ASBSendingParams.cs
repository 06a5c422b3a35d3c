using System;

namespace Evbevik.ASB.Services
{
    /// <summary>
    /// Options applied when a message is resent. By default the session id is kept and the
    /// scheduled time is not kept as is.
    /// </summary>
    public class ASBSendingParams
    {
        /// <summary>
        /// If sending message depends on 'ScheduledTime' property, this parameter will be used.
        /// </summary>
        public DateTime ScheduledTime;
        /// <summary>
        /// Specifies if time should be kept as is, even if it's less then current time.
        /// </summary>
        public bool KeepExistingTime = false;
        /// <summary>
        /// Specifies if session Id  should be kept as is.
        /// </summary>
        public bool KeepExistingSession = true;
        /// <summary>
        /// Specifies new session id.
        /// </summary>
        public string SessionId = null;
    }
}
