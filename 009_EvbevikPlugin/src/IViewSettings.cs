/*
 * Key-value string settings that message views receive when displaying a message or reporting
 * their view priority.
 */
namespace Evbevik.Plugin
{
    public interface IViewSettings
    {
        string GetString(string key);
        void SetString(string key, string value);
    }
}
