/*
 * A serializable report sent when licensed. It copies the registration name, purchase and support
 * dates and seat count from the License, next to the user and system stats.
 */
using System;

namespace Evbevik.GUI.Shared.Utils.Updater
{
    [Serializable]
    public class LicensedStats
    {
        public UserStats User { get; set; }
        public SystemStats System { get; set; }

        public string RegName { get; set; }
        public DateTime LicenseStart { get; set; }
        public DateTime SupportEnd { get; set; }
        public int Quantity { get; set; }
        

        /// <summary>
        /// The license must not be null, since its fields are read directly.
        /// </summary>
        public void Init(UserStats user, SystemStats systemStats, License license)
        {
            User = user;
            System = systemStats;

            RegName = license.RegName;
            LicenseStart = license.PurchaseDate;
            SupportEnd = license.SupportValidTo;
            Quantity = license.Quantity;
        }
    }
}
