/*
 * Two view choices, full or body only; Full is zero.
 */
namespace Evbevik.GUI.Shared.MessageViews
{
    public enum WcfViewDisplayed { Full, BodyOnly }
}
