namespace Evbevik.Plugin
{
    /// <summary>
    /// Base of the plug-in contracts that the program loads.
    /// </summary>
    public interface IPlugIn
    {
    }
}
