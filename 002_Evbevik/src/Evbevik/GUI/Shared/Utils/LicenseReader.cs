/*
 * Finds a license file, checks its trailing checksum, decodes it with each edition key in turn and
 * parses the text lines into a License. ReadAndParseLicense tries several file locations in a
 * fixed order and takes the first file that exists. ParseLicense then tries the Standard key and
 * after it the Professional key. The key that succeeds sets the edition, which is also pushed into
 * FeaturesManager. Failures at every stage are logged or swallowed and end up as a null License.
 */
using Evbevik.Common.Utils;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace Evbevik.GUI.Shared.Utils
{
    public class LicenseReader
    {
        /// <summary>
        /// One 32-byte key per edition. Decoding cycles through the key with i % key.Length.
        /// </summary>
        static readonly byte[] StandardKey = new byte[32];
        static readonly byte[] ProKey = new byte[32];

        public License ReadAndParseLicense()
        {
            try
            {
                // Locations are tried in this order, and the first file that exists wins even if
                // it later fails to decode.
                var licenseBytes = ReadLicenseBytes(UniversalLicensePath) ?? ReadLicenseBytes(PrevQEProLicensePath) ?? ReadLicenseBytes(PrevQEStdLicensePath) ?? ReadLicenseBytes(QE3LicensePath);
                if (licenseBytes == null)
                {
                    // Only the first path is logged, although all four were tried.
                    LogFactory.Instance.Debug("No license file found at " + UniversalLicensePath);
                    return null;
                }
                var license = ParseLicense(licenseBytes);
                if (license != null)
                {
                    // Only a successfully parsed license changes the current edition. With no
                    // license the edition is left as it was.
                    FeaturesManager.Instance.SetCurrentEdition(license.Edition);
                    LogFactory.Instance.Debug("Loaded license: " + license.LicenseTextWithName);
                }
                return license;
            }
            catch (Exception e)
            {
                LogFactory.Instance.Error("Error during loading license file", e);
            }
            return null;
        }

        public License ParseLicense(byte[] licenseBytes)
        {
            // Standard is tried first. A file accepted under the Standard key is never tested
            // against the Professional key.
            return ParseLicense(licenseBytes, StandardKey, Edition.Standard) ?? ParseLicense(licenseBytes, ProKey, Edition.Professional);
        }

        /// <summary>
        /// Returns null rather than throwing, whether the input is null, too short, fails its
        /// checksum, has too few lines or holds a bad quantity.
        /// </summary>
        private License ParseLicense(byte[] licenseBytes, byte[] key, Edition edition)
        {
            License license = null;
            try
            {
                if (licenseBytes != null)
                {
                    license = DecodeLicenseBytes(licenseBytes, key);
                }
            }
            catch
            {
                license = null;
            }
            if (license != null)
            {
                license.Edition = edition;
            }
            return license;
        }

        public static void SaveLicense(byte[] licenseBytes)
        {
            // Writes only to the first search location, so the next read picks this file up before
            // any older copies.
            File.WriteAllBytes(UniversalLicensePath, licenseBytes);
        }

        static string UniversalLicensePath => SettingsLocationHelper.GetLicenseFilePath("QueueExplorerUniversal", "QueueExplorer.license", true);
        static string PrevQEProLicensePath => SettingsLocationHelper.GetLicenseFilePath("QueueExplorerPRO", "QueueExplorer.license", false);
        static string PrevQEStdLicensePath => SettingsLocationHelper.GetLicenseFilePath("QueueExplorer", "QueueExplorer.license", false);
        static string QE3LicensePath => Path.Combine(AppContext.BaseDirectory, "QueueExplorer.license");
        
        private byte[] ReadLicenseBytes(string licensePath)
        {
            try
            {
                // A missing or unreadable file returns null, which lets the ?? chain move on to
                // the next location.
                if (!File.Exists(licensePath)) return null;
                using (var licenseStream = new FileStream(licensePath, FileMode.Open, FileAccess.Read))
                {
                    var licenseBytes = new byte[licenseStream.Length];
                    var offset = 0;
                    do
                    {
                        // Read may return fewer bytes than asked, so the loop keeps going until
                        // the buffer is full or the stream ends.
                        var read = licenseStream.Read(licenseBytes, offset, licenseBytes.Length - offset);
                        if (read <= 0) break;
                        offset += read;
                    } while (offset < licenseBytes.Length);
                    LogFactory.Instance.Debug("License read. Length " + licenseBytes.Length + " bytes");
                    return licenseBytes;
                }
            }
            catch { }
            return null;
        }

        private License DecodeLicenseBytes(byte[] licenseBytes, byte[] key)
        {
            uint chksum = 0;
            // The last four bytes are the checksum and are left out of the sum.
            for (int i = 0; i < licenseBytes.Length - 4; i++)
            {
                // Each byte is shifted by 0, 8, 16 or 24 bits according to its position mod 4, and
                // the uint sum wraps on overflow. Example: data bytes 01 02 give 1 + (2 << 8) =
                // 513.
                chksum += ((uint)licenseBytes[i]) << (8 * (i % 4));
            }

            // The stored checksum is little-endian. For the 513 example the trailer must be 01 02
            // 00 00.
            if (licenseBytes[licenseBytes.Length - 4] != (byte)((chksum) & 0b11111111) ||
                licenseBytes[licenseBytes.Length - 3] != (byte)((chksum >> 8) & 0b11111111) ||
                licenseBytes[licenseBytes.Length - 2] != (byte)((chksum >> 16) & 0b11111111) ||
                licenseBytes[licenseBytes.Length - 1] != (byte)((chksum >> 24) & 0b11111111) )
            {
                LogFactory.Instance.Debug("Invalid license checksum");
                throw new ApplicationException("Invalid license checksum");
            }

            var decodedBytes = new byte[licenseBytes.Length];
            // Only the data bytes are decoded. The last four entries of decodedBytes stay zero.
            for (int i = 0; i < licenseBytes.Length - 4; i++)
            {
                decodedBytes[i] = (byte)(licenseBytes[i] ^ key[i % key.Length]);
            }
            var licenseText = new UTF8Encoding().GetString(decodedBytes);

            // \r and \n are split separately, so a CRLF pair yields an empty entry. The fixed
            // indices below therefore assume single-character line breaks.
            var licenseLines = licenseText.Split(new char[] { '\n', '\r' });
            // Fewer than eight lines means the key did not produce a license, and null lets the
            // caller try the next key.
            if (licenseLines.Length >= 8)
            {
                var license = new License();
                license.Version = (licenseLines[0]);
                license.RegName = (licenseLines[1]);
                // A non-numeric quantity throws, and ParseLicense turns that into null.
                license.Quantity = int.Parse(licenseLines[2]);
                license.PurchaseDateString = (licenseLines[3]);
                license.FirstName = (licenseLines[4]);
                license.LastName = (licenseLines[5]);
                license.Company = (licenseLines[6]);
                license.Email = (licenseLines[7]);

                LogFactory.Instance.Info("License version " + license.Version + ", name: " + license.RegName + ", quantity: " + license.Quantity + ", purchased: " + license.PurchaseDateString);
                
                // Lines nine and ten, the license end and support end, are optional. One that
                // fails to parse is simply left unset.
                if (licenseLines.Length >= 9)
                {
                    try
                    {
                        // A new DateTimeFormatInfo is culture-independent, so "yyyy-MM-dd" parses
                        // the same on any system locale.
                        var cultureInfo = new DateTimeFormatInfo();
                        license.LicenseEnd = DateTime.ParseExact(licenseLines[8], "yyyy-MM-dd", cultureInfo);
                        LogFactory.Instance.Info("License expires on " + license.LicenseEnd.Value.ToLongDateString());
                    }
                    catch { }
                }

                if (licenseLines.Length >= 10)
                {
                    try
                    {
                        var cultureInfo = new DateTimeFormatInfo();
                        license.SupportEnd = DateTime.ParseExact(licenseLines[9], "yyyy-MM-dd", cultureInfo);
                        LogFactory.Instance.Info("Support ends on " + license.SupportEnd.Value.ToLongDateString());
                    }
                    catch { }
                }
                return license;
            }
            else
            {
                return null;
            }
        }
    }
}
