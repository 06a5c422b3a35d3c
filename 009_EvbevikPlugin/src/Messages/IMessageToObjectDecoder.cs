using MessageProxyLib.MQ;

namespace Evbevik.Plugin.Messages
{
    /// <summary>
    /// Turns a message into an object, usually by deserializing its body with a type from the given
    /// assembly.
    /// </summary>
    public interface IMessageToObjectDecoder : IPlugIn
    {
        /// <summary>
        /// When this method is called, plugin should return an instance of the object that
        /// represents the message body. This is typically obtrained by deserializing the message body
        /// </summary>
        /// <param name="messageProxy">Access to the message</param>
        /// <returns></returns>
        object GetObjectFromMessage(IMessage messageProxy, string assemblyPath, string xmlTypeName);
    }
}
