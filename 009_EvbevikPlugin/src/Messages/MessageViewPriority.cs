namespace Evbevik.Plugin.Messages
{
    /// <summary>
    /// Suggested scale for GetViewPriority; any int is allowed, and values in between rank by plain
    /// numeric order.
    /// </summary>
    public static class MessageViewPriority
    {
        public const int NONE = 0;
        public const int LOW = 10;
        public const int MEDIUM = 100;
        public const int HIGH = 200;
        /// <summary>
        /// Highest priority when plugin has to put into view
        /// </summary>
        public const int OPTIMAL = 1000;
    }
}
