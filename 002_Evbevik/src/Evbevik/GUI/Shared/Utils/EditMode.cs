/*
 * Tells creating a new item apart from editing one; CreateNew is zero.
 */
namespace Evbevik.GUI.Shared.Utils
{
    public enum EditMode
    {
        CreateNew,
        Edit
    }
}
