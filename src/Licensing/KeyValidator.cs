/*
 * Checks a license key. The Base64 text is decrypted with DES into nine colon-separated fields,
 * which are parsed in order into static fields and checked one after another: reseller, purchase
 * date, subscription date and days left, product ids, quantity, version, and finally a checksum
 * over the other fields. Any failed check or parse error returns false. CheckCheckSum rebuilds its
 * input from the static fields written earlier in the same call, so it has to run last. After a
 * call, those fields hold that call's values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

using Tordadex.MsiEditor.Wpf.Configuration;

namespace Tordadex.MsiEditor.Wpf.Licensing
{
    public static class KeyValidator
    {
        /// <summary>
        /// The same bytes are passed to DESDecrypt as both the key and the IV.
        /// </summary>
        private static readonly byte[] GenKey = System.Text.Encoding.ASCII.GetBytes("CHANGEME");
        /// <summary>
        /// Filled in the static constructor. A key passes only if at least one of its product ids
        /// is in this list and its reseller id is in ValidResellerIDs.
        /// </summary>
        private static readonly List<uint> ValidProductIDs = new List<uint>();
        private static readonly List<uint> ValidResellerIDs = new List<uint>();

        private static uint resellerId;
        private static uint purchaseId;
        private static string purchaseDate;
        private static string subscriptionDate;
        private static int subscriptionDays;
        private static int daysLeft;
        private static List<uint> productIds;
        private static uint quantity;
        private static string regName;
        private static string version;

        static KeyValidator()
        {
            ValidProductIDs.Add(3);
            ValidResellerIDs.Add(0);
            ValidResellerIDs.Add(1);
        }

        public static bool IsKeyValid
        {
            get
            {
                return IsValid(GeneralConfig.SerialKey);
            }
        }

        public static bool IsValid(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            const char separator = ':';

            // DESDecrypt returns an empty string on any failure. An empty string splits into a
            // single part, which the length check below rejects.
            string parsedKey = DESDecrypt(key);

            string[] keyParts = parsedKey.Split(separator.ToString().ToCharArray());

            // Field order: reseller, purchase id, purchase date, subscription date, product ids,
            // quantity, name, version, checksum. Empty fields still count toward the nine, so an
            // empty subscription or version field passes this check.
            if (keyParts.Length != 9)
            {
                return false;
            }

            // Any parse failure inside this block, such as a non-numeric id or a date that cannot
            // be read, ends in the catch and returns false.
            try
            {
                resellerId = uint.Parse(keyParts[0]);
                if (!ChekcResellerId(resellerId))
                {
                    return false;
                }

                purchaseId = uint.Parse(keyParts[1]);

                //Purchase date must exist
                if (!CheckDate(keyParts[2]))
                {
                    return false;
                }

                // CheckDate only tests the range. This check also rejects a purchase date that is
                // later than now.
                if (!CheckPurchaseDate(keyParts[2]))
                {
                    return false;
                }

                purchaseDate = keyParts[2];
                subscriptionDate = keyParts[3];

                //Subscription check
                if (!string.IsNullOrEmpty(subscriptionDate) && CheckDate(subscriptionDate))
                {
                    DateTime purchase = DateTimeHelper.GetInFixedFormat(purchaseDate);
                    DateTime subscription = DateTimeHelper.GetInFixedFormat(subscriptionDate);
                    TimeSpan difference = subscription - purchase;
                    // Rejects a subscription that ends before the purchase date.
                    if (difference.Ticks < 0)
                    {
                        return false;
                    }
                }

                // An empty subscription field means there is no end date. int.MaxValue marks that
                // case for the check below.
                if (string.IsNullOrEmpty(subscriptionDate))
                {
                    subscriptionDays = int.MaxValue;
                }
                else
                {
                    DateTime purchase = DateTimeHelper.GetInFixedFormat(purchaseDate);
                    DateTime subscription = DateTimeHelper.GetInFixedFormat(subscriptionDate);
                    subscriptionDays = (subscription - purchase).Days;
                }

                //SubscriptionNotNull
                if (subscriptionDays == int.MaxValue)
                {
                    daysLeft = int.MaxValue;
                }
                else
                {
                    DateTime subscription = DateTimeHelper.GetInFixedFormat(subscriptionDate);
                    TimeSpan difference = subscription - DateTime.Now.Date;
                    // The +1 counts today as a remaining day. A subscription ending today gives a
                    // difference of 0 and 1 day left; one ending yesterday gives 0, which the next
                    // check rejects.
                    daysLeft = difference.Days + 1;
                }

                if (daysLeft <= 0)
                {
                    return false;
                }

                productIds = ParseProductIds(keyParts[4]);
                if (!CheckProductId(productIds))
                {
                    return false;
                }

                // uint.Parse throws on a negative or non-numeric value, and the catch then returns
                // false.
                quantity = uint.Parse(keyParts[5]);
                if (!CheckQuantity(quantity))
                {
                    return false;
                }

                //Registered user name
                regName = keyParts[6];

                version = keyParts[7];
                if (!CheckVersion(version))
                {
                    return false;
                }

                // Must stay last, because CheckCheckSum reads the static fields set above.
                string checkSum = keyParts[8];
                if (!CheckCheckSum(checkSum))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Splits on commas and parses each entry, so "3,7" gives [3, 7]. An empty entry or a
        /// non-number throws FormatException, which IsValid turns into false.
        /// </summary>
        public static List<uint> ParseProductIds(string idList)
        {
            List<uint> list = new List<uint>();
            string[] products = idList.Split(',');

            foreach (string product in products)
            {
                list.Add(uint.Parse(product));
            }

            return list;
        }

        /// <summary>
        /// Decodes Base64, then decrypts with DES using the provider's default mode and padding.
        /// The plain text is read through a StreamReader with its default encoding. Bad Base64, bad
        /// padding or any other failure returns an empty string instead of throwing.
        /// </summary>
        public static string DESDecrypt(string cryptedString)
        {
            try
            {
                DESCryptoServiceProvider cryptoDes3 = new DESCryptoServiceProvider();
                MemoryStream ms = new MemoryStream(Convert.FromBase64String(cryptedString));
                CryptoStream cStream = new CryptoStream(ms, cryptoDes3.CreateDecryptor(GenKey, GenKey), CryptoStreamMode.Read);
                StreamReader sr = new StreamReader(cStream);

                return sr.ReadToEnd();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Compares with the current local time. The parsed date is midnight, so a purchase dated
        /// today passes.
        /// </summary>
        private static bool CheckPurchaseDate(string date)
        {
            DateTime purcheseDate = DateTimeHelper.GetInFixedFormat(date);
            DateTime currentDate = DateTime.Now;

            return (purcheseDate > currentDate) ? false : true;
        }

        private static bool CheckVersion(string versionStr)
        {
            if (string.IsNullOrEmpty(versionStr))
            {
                return true;
            }

            string[] matches = versionStr.Split('.');

            if (matches.Length > 3)
            {
                return false;
            }

            Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;

            int currentMajor = currentVersion.Major;
            int currentMinor = currentVersion.Minor;
            int currentBuild = currentVersion.Build;

            bool valid = true;

            if (matches.Length >= 1)
            {
                // A non-numeric part throws here, and IsValid's catch returns false.
                int major = int.Parse(matches[0]);
                valid = major == currentMajor;
            }

            if (matches.Length >= 2)
            {
                int minor = int.Parse(matches[1]);
                valid = valid && minor == currentMinor;
            }

            if (matches.Length == 3)
            {
                int build = int.Parse(matches[2]);
                valid = valid && build == currentBuild;
            }

            return valid;
        }

        private static bool ChekcResellerId(uint id)
        {
            return ValidResellerIDs.Any(item => item == id);
        }

        /// <summary>
        /// Returns true only for readable day/month/year text that falls strictly between the two
        /// bounds set here. Dates equal to a bound, or text that cannot be parsed, give false.
        /// </summary>
        private static bool CheckDate(string date)
        {
            DateTime from = new DateTime(2011, 6, 1);
            DateTime to = new DateTime(2025, 1, 1);

            try
            {
                DateTime tmp = DateTimeHelper.GetInFixedFormat(date);

                if (tmp > from && tmp < to)
                {
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        private static bool CheckProductId(IEnumerable<uint> ids)
        {
            // At least one shared id is enough. Duplicate ids in the key change nothing.
            var result = ValidProductIDs.Intersect(ids).ToList();
            return result.Count > 0;
        }

        private static bool CheckQuantity(uint num)
        {
            // Accepts quantities from 1 to 100 inclusive.
            if (num > 0 && num <= 100)
            {
                return true;
            }

            return false;
        }

        private static bool CheckCheckSum(string sum)
        {
            // Numbers are written back in their parsed form, so a field such as "007" in the key
            // rebuilds as "7". The checksum must have been computed from that form.
            string sourceKeyPart = string.Concat(resellerId, ":", purchaseId, ":", purchaseDate, ":", subscriptionDate, ":", GenerateProductIdList(productIds), ":", quantity, ":", regName, ":", version);

            // Takes the first five lowercase hex characters of the MD5. The comparison below is
            // ordinal, so an uppercase checksum in the key fails.
            string md5 = GetMd5Hash(sourceKeyPart).Substring(0, 5);

            return sum.Equals(md5) ? true : false;
        }

        /// <summary>
        /// Joins the ids with commas and no spaces, the same form ParseProductIds reads.
        /// </summary>
        private static string GenerateProductIdList(List<uint> ids)
        {
            string result = string.Empty;
            for (int i = 0; i < ids.Count; i++)
            {
                result = string.Concat(result, i == 0 ? string.Empty : ",", ids[i]);
            }

            return result;
        }

        private static string GetMd5Hash(string input)
        {
            MD5 md5Hash = MD5.Create();

            // Encoding.Default depends on the system code page, so the bytes hashed for non-ASCII
            // names can differ between machines.
            byte[] data = md5Hash.ComputeHash(Encoding.Default.GetBytes(input));

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < data.Length; i++)
            {
                sb.Append(data[i].ToString("x2"));
            }

            return sb.ToString();
        }
    }
}
