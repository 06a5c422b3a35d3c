/*
 * Contract with one parameterless call that creates views and returns nothing.
 */
namespace Evbevik.GUI.Shared.Settings
{
    public interface IDefaultViewsFactory
    {
        void CreateViews();
    }
}
