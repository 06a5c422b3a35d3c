using System.Threading.Tasks;

namespace Evbevik.Common.Utils.Extensions
{
    /// <summary>
    /// DoNotAwait does nothing, so exceptions from the task stay unobserved.
    /// </summary>
    public static class TaskExtensions
    {
        /// <summary>
        /// Распознается ReSharper-ом
        /// CodeAnalysis: This method runs asynchronously, but return value is ignored 
        /// </summary>
        public static void DoNotAwait (this Task task)
        {
        }
    }
}
