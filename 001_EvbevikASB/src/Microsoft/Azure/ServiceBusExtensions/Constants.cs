namespace Microsoft.Azure.ServiceBusExtensions
{
    /// <summary>
    /// Class to hold constant values.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Maximum batch size is 256KB.
        /// </summary>
        public const int MaxBatchSizeInBytes = 256 * 1024;
    }
}
