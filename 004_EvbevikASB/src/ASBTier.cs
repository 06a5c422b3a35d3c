/*
 * Enumerates the three tiers: Basic, Standard and Premium.
 */
namespace Evbevik.ASB
{
    public enum ASBTier
    {
        Basic,
        Standard,
        Premium
    }

}
