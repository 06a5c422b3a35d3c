/*
 * Release stages with values rising from Alpha (0) to Final (3).
 */
namespace Evbevik.GUI.Shared.Utils
{
    public enum ProductReleaseType
    {
        Alpha,
        Beta,
        Nightly,
        Final
    }
}
