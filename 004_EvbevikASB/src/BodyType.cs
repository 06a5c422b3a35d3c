using System;

namespace Evbevik.ASB
{
    /// <summary>
    /// Records how a message body was produced, used to pick a decoder.
    /// </summary>
    public enum BodyType
    {
        /// <summary>
        /// The message was sent with a file, or a raw data stream.
        /// </summary>
        Stream,

        /// <summary>
        /// The message was sent with a text message.
        /// </summary>
        String,

        /// <summary>
        /// The message was sent from a Wfc BrokeredMessage.
        /// </summary>
        Wcf
    }
}
