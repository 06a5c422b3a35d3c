/*
 * Enumerates four transports: Default, SBMP, Amqp and AmqpWebSockets.
 */
namespace Evbevik.ASB
{
    public enum ASBTransportType
    {
        Default,
        SBMP,
        Amqp,
        AmqpWebSockets
    }

}
