using System;

namespace Evbevik.Common.Utils
{
    public interface ILogger
    {
        void Debug(string message, params object[] args);
        void Info(string message, params object[] args);
        void Error(string message, params object[] args);
        void Error(string errorDescription, Exception exception, params object[] args);
    }

    /// <summary>
    /// Options an administrator can set for every user, overriding the stored settings.
    /// </summary>
    public interface IRegistryUtil
    {
        bool GetBool(string key, bool defaultValue);
        T GetEnum<T>(string key, T defaultValue);
        int GetInt(string key, int defaultValue);
        string GetString(string key, string defaultValue);
        bool IsValuePresent(string key);
    }

    /// <summary>
    /// An exception that carries a description for the user besides its message.
    /// </summary>
    public interface IDescriptionableException
    {
        string Description { get; }
    }

    /// <summary>
    /// Keeps the queues that should be refreshed when a machine is reloaded.
    /// </summary>
    public interface IQueueRefreshRepository
    {
    }
}
