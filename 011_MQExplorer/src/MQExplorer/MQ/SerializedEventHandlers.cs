/*
 * Declares the callback signature taking a source object and MessagesSerializedEventArgs.
 */
namespace MQExplorer.MQ
{
    public delegate void MessagesSerializedEventHandler(object source, MessagesSerializedEventArgs e);
}
