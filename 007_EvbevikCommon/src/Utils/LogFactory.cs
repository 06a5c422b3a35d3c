namespace Evbevik.Common.Utils
{
    public static class LogFactory
    {
        private static ILogger instance;

        /// <summary>
        /// Имплементация <see cref="ILogger"/> по умолчанию. Выводит текст в консоль
        /// </summary>
        public static ILogger Instance
        {
            get
            {
                // The first read installs a ConsoleLogger unless one was set; assigning null
                // brings that fallback back.
                if (instance == null)
                    ConsoleLogger.InitLogFactory();

                return instance;
            }
            set
            {
                instance = value;
            }
        }
    }
}
