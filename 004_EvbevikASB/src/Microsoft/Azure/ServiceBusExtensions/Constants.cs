/*
 * Holds a shared batch size limit of 256 * 1024 = 262144 bytes.
 */
namespace Microsoft.Azure.ServiceBusExtensions
{
    public static class Constants
    {
        public const int MaxBatchSizeInBytes = 256 * 1024;  // 256KB
    }
}
