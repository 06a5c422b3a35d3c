/*
 * Marks a schema change as either a creation or a modification.
 */
namespace MQExplorer.Schema
{
    public enum SchemaChangeType
    {
        Create,
        Modify
    }
}
