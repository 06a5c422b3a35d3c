/*
 * Enumerates four filter kinds: SQL, Correlation, True and False.
 */
namespace Evbevik.ASB
{
    public enum ASBFilterType
    {
        SQL,
        Correlation,
        True,
        False
    }

}
