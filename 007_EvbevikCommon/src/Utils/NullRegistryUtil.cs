/*
 * No-op IRegistryUtil: every getter returns the caller's default and IsValuePresent always reports
 * false, so code reading settings through it runs on built-in defaults.
 */
namespace Evbevik.Common.Utils
{
    public class NullRegistryUtil : IRegistryUtil
    {
        public bool GetBool(string key, bool defaultValue)
        {
            return defaultValue;
        }

        public T GetEnum<T>(string key, T defaultValue)
        {
            return defaultValue;
        }

        public int GetInt(string key, int defaultValue)
        {
            return defaultValue;
        }

        public string GetString(string key, string defaultValue)
        {
            return defaultValue;
        }

        public bool IsValuePresent(string key)
        {
            return false;
        }
    }
}
