/*
 * License dialog kinds; None is zero, and the others cover expired demos, an expired license and
 * an outdated version.
 */
namespace Evbevik.GUI.Shared.Utils
{
    public enum LicenseDialogType
    {
        None,
        DemoExpired,
        NewDemoExpired,
        ExtendedDemoExpired,
        UpgradeDemoExpired,
        LicenseExpiredOfferTrial,
        VersionOutdated
    }
}
