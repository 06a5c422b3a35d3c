/*
 * Three message states; the factory's numeric cast relies on this member order.
 */
namespace Evbevik.ASB
{
    public enum MessageState
    {
        Active,
        Deferred,
        Scheduled
    }
}
