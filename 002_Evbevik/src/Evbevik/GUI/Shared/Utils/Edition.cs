/*
 * Two edition choices; a zero-initialized value means Standard.
 */
namespace Evbevik.GUI.Shared.Utils
{
    public enum Edition
    {
        Standard, Professional
    }
}
