namespace Evbevik.GUI.Shared.Services
{
    /// <summary>
    /// Provides the singleton instance of the factory to create
    /// transport specific messaging services.
    /// </summary>
    public class ServiceFactoryRepository
    {
        /// <summary>
        /// Starts null. Callers must assign it before any access.
        /// </summary>
        public static IServiceFactory Instance;
    }
}
