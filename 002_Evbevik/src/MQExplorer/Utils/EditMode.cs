/*
 * Tells creating a new item apart from editing an existing one.
 */
namespace MQExplorer.Utils
{
    public enum EditMode
    {
        CreateNew,
        Edit
    }
}
