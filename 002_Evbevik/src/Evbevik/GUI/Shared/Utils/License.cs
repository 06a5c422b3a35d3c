/*
 * Holds one license's registration data and turns it into validity checks and a readable summary.
 * Most checks hinge on SupportValidTo, which is SupportEnd when set, or else one year after the
 * purchase date parsed from a day/month/year string. That date is compared with release dates
 * taken from LicenseManager. A Version of "X" marks a time-limited license whose end is
 * LicenseEnd. FullLicenseText and IsLicenseValid build on the same set of checks.
 */
using System;

namespace Evbevik.GUI.Shared.Utils
{
    public class License
    {
        public Edition Edition;
        public string Version;
        public string RegName;
        /// <summary>
        /// A value of -1 means enterprise-wide use in LicenseTextWithName; any other value is
        /// printed as a number of computers.
        /// </summary>
        public int Quantity;
        /// <summary>
        /// Expected as day/month/year separated by slashes, for example "31/12/2020"; it is parsed
        /// by PurchaseDate.
        /// </summary>
        public string PurchaseDateString;
        public string FirstName;
        public string LastName;
        public string Company;
        public string Email;
        public DateTime? LicenseEnd;
        public DateTime? SupportEnd;

        public DateTime PurchaseDate
        {
            get
            {
                // A null string, fewer than three fields, a non-number or an impossible date all
                // fall back to the fixed date below instead of throwing, and any fields after the
                // third are ignored.
                try
                {
                    string[] purchaseDateFields = PurchaseDateString.Split('/');
                    int day = int.Parse(purchaseDateFields[0]);
                    int month = int.Parse(purchaseDateFields[1]);
                    int year = int.Parse(purchaseDateFields[2]);

                    return new DateTime(year, month, day);
                }
                catch (Exception)
                {
                    return new DateTime(2005, 4, 1);
                }
            }
        }

        public string FullLicenseText
        {
            get
            {
                string licType = "QueueExplorer " + Edition.ToString();
                // An "X" license whose LicenseEnd has not passed shows only the temporary summary;
                // once it has expired, it falls through to the full text.
                if (Version == "X" && !IsTimeLimitedLicenseExpired())
                {
                    return $"Product: {licType}\r\n{LicenseTextWithName}\r\nTemporary license, expiring on: {LicenseEnd.GetValueOrDefault().ToLongDateString()}";
                }
                string licText = $"Product: {licType}\r\n{LicenseTextWithName}\r\nPurchased: {PurchaseDate.ToLongDateString()}";

                // The temporary v5 extension takes priority over the expiry and outdated messages
                // and returns early.
                if (IsOlderLicenseTemporarilyExtendedTov5())
                {
                    licText += "\r\nSupport expired on: " + SupportValidTo.ToLongDateString();
                    licText += "\r\n\r\nTemporarily extended to be valid for v5 until " + LicenseManager.OlderVersionTemporaryExtensionToV5.ToLongDateString() + "\r\n";
                    return licText;
                }

                // An expired time-limited license gets the expiry notice in front and skips the
                // support and outdated lines.
                if (IsTimeLimitedLicenseExpired())
                {
                    return "License expired. It was limited to " + LicenseEnd.Value.ToLongDateString() + "\r\n----------------\r\n" + licText;
                }

                if (IsSupportExpired)
                {
                    licText += "\r\nSupport expired on: " + SupportValidTo.ToLongDateString();
                }
                else
                {
                    licText += "\r\nSupport ends: " + SupportValidTo.ToLongDateString();
                }

                if (IsLicenseOutDated())
                {
                    if (LicenseManager.IsElectronVersion)
                    {
                        licText = "This license is not valid for QueueExplorer Mac/Linux " + LicenseManager.VersionGeneralString + ".\r\nOnly licenses with active support on or after: " + LicenseManager.ElectronVersionReleaseDate.ToLongDateString() + " are applicable.\r\n----------------\r\n" + licText;
                    }
                    else
                    {
                        // The cutoff is one year before this version's release, matching the
                        // default one-year support period, so a purchase less than a year before
                        // release still has support running past it.
                        DateTime downgradeToDate = LicenseManager.ThisVersionReleaseDate.AddYears(-1);
                        licText = "This license is not valid for " + LicenseManager.VersionGeneralString + "!\r\nFree upgrade is only for licenses purchased on or after: " + downgradeToDate.ToLongDateString() + "\r\n----------------\r\n" + licText;
                    }
                }
                return licText;
            }
        }

        public string LicenseTextWithName
        {
            get
            {
                string onComputersQuantity;
                if (Quantity == -1)
                {
                    onComputersQuantity = "Licensed for enterprise wide usage to:";
                }
                else
                {
                    // The plural is used only above one: 1 gives "1 computer", 3 gives "3
                    // computers", and 0 gives "0 computer".
                    string noOfPc = Quantity > 1 ? "s" : "";
                    onComputersQuantity = "Licensed for use on " + Quantity + " computer" + noOfPc;
                    onComputersQuantity += " to:";
                }

                return onComputersQuantity + " '" + RegName + "'";
            }
        }

        private bool IsTimeLimitedLicenseExpired()
        {
            // A missing LicenseEnd reads as DateTime.MinValue, so an "X" license without an end
            // date counts as expired; a license with any other Version never does.
            return Version == "X" && LicenseEnd.GetValueOrDefault() < DateTime.Today;
        }

        public bool IsOlderLicenseTemporarilyExtendedTov5()
        {
            // Applies only outside the Electron build, only to outdated licenses, and only while
            // the extension date is today or later.
            return !LicenseManager.IsElectronVersion && IsLicenseOutDated() && LicenseManager.OlderVersionTemporaryExtensionToV5 >= DateTime.Today;
        }

        public bool IsLicenseOutDated()
        {
            DateTime compareDate = LicenseManager.IsElectronVersion ? LicenseManager.ElectronVersionReleaseDate : LicenseManager.ThisVersionReleaseDate;
            // A license is outdated when its support ended before the release date of the running
            // build, which is the Electron date or this version's date.
            return SupportValidTo < compareDate;
        }

        /// <summary>
        /// Returns true if support reaches the release date or the v5 extension applies; otherwise
        /// the last check returns false only for an expired "X" license.
        /// </summary>
        public bool IsLicenseValid()
        {
            if (!IsLicenseOutDated())
            {
                return true;
            }

            if (IsOlderLicenseTemporarilyExtendedTov5())
            {
                return true;
            }

            return !IsTimeLimitedLicenseExpired();
        }

        public bool IsSupportLimited
        {
            get { return SupportEnd.HasValue; }
        }

        public DateTime SupportValidTo
        {
            get
            {
                DateTime maintenanceExpiryDate;

                // SupportEnd overrides the default of one year after PurchaseDate; AddYears turns
                // a 29 February purchase into 28 February of the next year.
                if (SupportEnd.HasValue)
                {
                    maintenanceExpiryDate = SupportEnd.Value;
                }
                else
                {
                    maintenanceExpiryDate = PurchaseDate.AddYears(1);
                }
                return maintenanceExpiryDate;
            }
        }

        public bool IsSupportExpired
        {
            get
            {
                // The comparison is strict, so support counts as expired only from the day after
                // SupportValidTo.
                return SupportValidTo < DateTime.Today;
            }
        }
    }
}
