/*
 * Eight priority levels whose values rise from 0 (Lowest) to 7 (Highest).
 */
namespace Evbevik.GUI.Shared.Settings
{
    public enum MessagePriority
    {
        Lowest,
        VeryLow,
        Low,
        Normal,
        AboveNormal,
        High,
        VeryHigh,
        Highest
    }
}
