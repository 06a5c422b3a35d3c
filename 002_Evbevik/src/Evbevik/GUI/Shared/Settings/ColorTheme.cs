/*
 * Two theme choices; a zero-initialized value means Dark.
 */
namespace Evbevik.GUI.Shared.Settings
{
    public enum ColorTheme
    {
        Dark, Light
    }
}
