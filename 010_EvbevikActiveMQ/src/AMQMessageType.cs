namespace Evbevik.ActiveMQ
{
    /// <summary>
    /// Body type of an ActiveMQ message: a text message or a bytes message.
    /// </summary>
    public enum AMQMessageType
    {
        TEXT,
        BINARY
    }
}
