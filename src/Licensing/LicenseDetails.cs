/*
 * Holds license fields for WPF binding and raises PropertyChanged so that views refresh.
 * TordadexLicense fills it from a parsed key. SubscriptionDays and DaysLeft are recomputed from
 * the stored date strings on every read, using the same arithmetic as KeyValidator. IsLicensed
 * runs the full key check again. The evaluation countdown is computed once in the constructor from
 * the age of the entry assembly's file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;

using Tordadex.MsiEditor.Wpf.Helpers;

namespace Tordadex.MsiEditor.Wpf.Licensing
{
    public class LicenseDetails : INotifyPropertyChanged
    {
        public const int EvaluationScreenshotsLimit = 4;
        /// <summary>
        /// Used in the constructor together with the file's creation time.
        /// </summary>
        private const int EvaluationPeriodDays = 30;

        private uint resellerId;
        private uint purchaseId;
        private string purchaseDate;
        private string subscriptionDate;
        private List<uint> productIds;
        private uint quantity;
        private string regName;
        private string version;

        private bool isShowingOnStart;

        /// <summary>
        /// EvaluationDaysLeft is 30 minus the whole days since the entry assembly's file was
        /// created, measured in UTC. A file created 10.5 days ago gives 30 - 10 = 20. After 30 days
        /// the value is 0 or negative, and IsEvaluation becomes false. With no entry assembly, the
        /// value stays at 0.
        /// </summary>
        public LicenseDetails()
        {
            Assembly currentAssembly = Assembly.GetEntryAssembly();
            if (currentAssembly != null)
            {
                FileInfo assemblyFileInfo = new FileInfo(currentAssembly.Location);
                TimeSpan assemblyTimeSpan = DateTime.UtcNow - assemblyFileInfo.CreationTimeUtc;
                EvaluationDaysLeft = EvaluationPeriodDays - assemblyTimeSpan.Days;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsShowingOnStart
        {
            get
            {
                return isShowingOnStart;
            }
            set
            { 
                isShowingOnStart = value;
                RaisePropertyChanged("IsShowingOnStart");                
            }
        }

        public uint ResellerId
        {
            get
            {
                return resellerId;
            }
            set
            {
                resellerId = value;
                RaisePropertyChanged("ResellerId");
            }
        }

        public uint PurchaseId
        {
            get
            {
                return purchaseId;
            }
            set
            {
                purchaseId = value;
                RaisePropertyChanged("PurchaseId");
            }
        }

        public string PurchaseDate
        {
            get
            {
                return purchaseDate;
            }
            set
            {
                // Null is replaced with empty so that Equals can be called. Setting the same value
                // again raises nothing.
                if (purchaseDate == null)
                {
                    purchaseDate = string.Empty;
                }

                if (!purchaseDate.Equals(value))
                {
                    purchaseDate = value;
                    RaisePropertyChanged("PurchaseDate");
                    // These are also raised because IsLicensed, DaysLeft and SubscriptionDays are
                    // computed from this date.
                    RaisePropertyChanged("IsLicensed");
                    RaisePropertyChanged("DaysLeft");
                    RaisePropertyChanged("SubscriptionDays");
                }
            }
        }

        public string SubscriptionDate
        {
            get
            {
                return subscriptionDate;
            }
            set
            {
                if (subscriptionDate == null)
                {
                    subscriptionDate = string.Empty;
                }

                if (!subscriptionDate.Equals(value))
                {
                    subscriptionDate = value;
                }

                // Unlike PurchaseDate, these notifications are raised on every set, even when the
                // value has not changed.
                RaisePropertyChanged("SubscriptionDate");
                RaisePropertyChanged("IsLicensed");
                RaisePropertyChanged("DaysLeft");
                RaisePropertyChanged("SubscriptionDays");
            }
        }

        public List<uint> ProductIds
        {
            get
            {
                return productIds;
            }
            set
            {
                // This is a reference comparison, so a different list with the same contents still
                // counts as a change.
                if (productIds != value)
                {
                    productIds = value;
                    RaisePropertyChanged("ProductId");
                }
            }
        }

        public int SubscriptionDays
        {
            get
            {
                // int.MaxValue means there is no subscription date. Otherwise the result is the
                // whole days from purchase to subscription, and an unreadable date throws.
                if (string.IsNullOrEmpty(subscriptionDate))
                {
                    return int.MaxValue;
                }

                DateTime purchase = DateTimeHelper.GetInFixedFormat(PurchaseDate);
                DateTime subscription = DateTimeHelper.GetInFixedFormat(SubscriptionDate);

                return (subscription - purchase).Days;
            }
        }

        public uint Quantity
        {
            get
            {
                return quantity;
            }
            set
            {
                if (quantity != value)
                {
                    quantity = value;
                    RaisePropertyChanged("Quantity");
                }
            }
        }

        public string RegName
        {
            get
            {
                return regName;
            }
            set
            {
                if (regName == null)
                {
                    regName = string.Empty;
                }

                if (!regName.Equals(value))
                {
                    regName = value;
                    RaisePropertyChanged("RegName");
                }
            }
        }

        public string Version
        {
            get
            {
                return version;
            }
            set
            {
                if (version == null)
                {
                    version = string.Empty;
                }

                if (!version.Equals(value))
                {
                    version = value;
                    RaisePropertyChanged("Version");
                }
            }
        }

        public bool IsLicensed
        {
            get
            {
                // KeyValidator reads the serial key from configuration and validates it again on
                // every read, independent of the fields set on this object. DaysLeft then uses
                // this object's own subscription date.
                return KeyValidator.IsKeyValid && DaysLeft > 0;
            }
        }

        public int DaysLeft
        {
            get
            {
                // Same counting as in KeyValidator: a subscription ending today gives 1, and one
                // ending yesterday gives 0.
                if (SubscriptionDays == int.MaxValue)
                {
                    return int.MaxValue;
                }

                DateTime subscription = DateTimeHelper.GetInFixedFormat(subscriptionDate);
                TimeSpan difference = subscription - DateTime.Now.Date;
                
                return difference.Days + 1;
            }
        }

        public string LicenseSummary
        {
            get
            {
                // The resource text has three format slots: name, quantity, and the singular or
                // plural word. A null RegName is shown as empty.
                string licenceInfo = string.Format(
                    TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("License.LicenseInfo"),
                    RegName ?? string.Empty,
                    Quantity,
                    Quantity == 1 ? TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("License.License") : TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("License.Licenses"));
                return licenceInfo;
            }
        }

        public string EvaluationSummary
        {
            get
            {
                // Fills the evaluation text with EvaluationDaysLeft and the day word from DayLeft.
                return string.Format(TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("License.EvalueationMode"), EvaluationDaysLeft, DayLeft);
            }
        }

        public string DayLeft
        {
            get
            {
                // The singular word is used only when exactly 1 day is left.
                return DaysLeft == 1 ? TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("License.Day") : TranslationByMarkupExtension.ResxTranslationProvider.TranslateFromResource("License.Days");
            }
        }

        public int EvaluationDaysLeft
        {
            get;
            set;
        }

        public bool IsEvaluation
        {
            get
            {
                // Depends only on the file-age countdown, not on whether a key is valid.
                return EvaluationDaysLeft > 0;
            }
        }

        /// <summary>
        /// These computed properties have no setters that could raise their notifications, so they
        /// are raised here after a key is loaded.
        /// </summary>
        public void RaiseChanges()
        {
            RaisePropertyChanged("LicenseSummary");
            RaisePropertyChanged("DaysLeft");
            RaisePropertyChanged("DayLeft");
            RaisePropertyChanged("EvaluationSummary");           
        }

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
