/*
 * Provides one shared LicenseDetails, created on first read. Each read of Details validates the
 * configured serial key again and, if it is valid, decrypts and parses it into the shared object
 * again. So every read pays for two decryptions and raises change notifications.
 */
using Tordadex.MsiEditor.Wpf.Configuration;

namespace Tordadex.MsiEditor.Wpf.Licensing
{
    public static class TordadexLicense
    {
        static private LicenseDetails details;

        public static LicenseDetails Details
        {
            get
            {
                if (details == null)
                {
                    details = new LicenseDetails();
                }

                if (CheckLicense())
                {
                    ParseKey(GeneralConfig.SerialKey);
                }

                return details;
            }
        }

        public static bool CheckLicense()
        {
            return KeyValidator.IsKeyValid;
        }

        /// <summary>
        /// Runs only after CheckLicense has passed, so the nine-field layout is known to hold. The
        /// version and checksum fields are not copied.
        /// </summary>
        static private void ParseKey(string key)
        {
            const char separator = ':';

            string parsedKey = KeyValidator.DESDecrypt(key);
            string[] keyParts = parsedKey.Split(separator.ToString().ToCharArray());

            details.ResellerId = uint.Parse(keyParts[0]);
            details.PurchaseId = uint.Parse(keyParts[1]);
            details.PurchaseDate = keyParts[2];
            details.SubscriptionDate = keyParts[3];
            details.ProductIds = KeyValidator.ParseProductIds(keyParts[4]);
            details.Quantity = uint.Parse(keyParts[5]);
            details.RegName = keyParts[6];

            details.RaiseChanges();
        }
    }
}
