using Evbevik.GUI.Shared.Schema;

namespace Evbevik.GUI.Shared.Schema
{
    /// <summary>
    /// Provides the singleton instance of the factory to create
    /// transport specific schema data access.
    /// </summary>
    public class SchemaFactoriesRepository
    {
        /// <summary>
        /// Starts null. Callers must assign it before any access.
        /// </summary>
        public static ISchemaFactories Instance;
    }
}
