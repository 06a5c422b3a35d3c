/*
 * Two clipboard modes, System and Internal; zero means System.
 */
namespace Evbevik.GUI.Shared.Settings
{
    public enum ClipboardUsageMode {System, Internal}
}
