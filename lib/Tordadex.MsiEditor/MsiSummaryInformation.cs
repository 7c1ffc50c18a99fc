/*
 * Keeps the summary information properties of a package in memory, with a snapshot of what the
 * package holds so that only edited properties are written back. Read opens the database's summary
 * stream read-only, stores each property as an int, string or DateTime in values, and then calls
 * AcceptChanges to copy them into saved. The setters change values only. Changed compares values
 * against saved, and Write sends just those properties and persists them. Write does not refresh
 * the snapshot, so the caller must run AcceptChanges after a successful save, or the same
 * properties stay marked as changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// The summary information stream of a package. Values are read when the package opens and
    /// kept in memory; every setter raises <see cref="SummaryInfoChanged"/> and marks the summary
    /// as changed, and <see cref="Msi.Save"/> writes it back.
    /// </summary>
    public class MsiSummaryInformation
    {
        /// <summary>
        /// Property ids passed to the summary information calls; Read asks for each id in its
        /// array, and Write uses them as keys of values.
        /// </summary>
        internal const uint PidCodePage = 1;
        internal const uint PidTitle = 2;
        internal const uint PidSubject = 3;
        internal const uint PidAuthor = 4;
        internal const uint PidKeywords = 5;
        internal const uint PidComments = 6;
        internal const uint PidTemplate = 7;
        internal const uint PidLastAuthor = 8;
        internal const uint PidRevNumber = 9;
        internal const uint PidLastPrinted = 11;
        internal const uint PidCreateDtm = 12;
        internal const uint PidLastSaveDtm = 13;
        internal const uint PidPageCount = 14;
        internal const uint PidWordCount = 15;
        internal const uint PidSecurity = 19;

        // Word count bits: compressed files, and "elevated privileges are not required".
        private const int WordCountCompressed = 2;
        private const int WordCountNoElevation = 8;

        /// <summary>
        /// Current values by property id. A property is absent until Read finds a value of a
        /// handled type for it or a setter stores one.
        /// </summary>
        private readonly Dictionary<uint, object> values = new Dictionary<uint, object>();
        /// <summary>
        /// The snapshot taken by AcceptChanges; Changed compares against it.
        /// </summary>
        private readonly Dictionary<uint, object> saved = new Dictionary<uint, object>();

        public event EventHandler SummaryInfoChanged;

        /// <summary>
        /// Gets whether a property was set since the package was opened or saved.
        /// </summary>
        public bool IsChanged
        {
            get { return this.Changed.Any(); }
        }

        /// <summary>
        /// Gets the properties whose values differ from those in the package.
        /// </summary>
        private IEnumerable<uint> Changed
        {
            get
            {
                // A property counts as changed when it has no snapshot entry or when object Equals
                // finds a difference. Boxed ints and strings compare by value, so setting Title
                // back to its opened text makes it unchanged again. ToList fixes the result before
                // Write opens the stream.
                return this.values.Keys.Where(property =>
                {
                    object value;
                    return !this.saved.TryGetValue(property, out value) || !Equals(value, this.values[property]);
                }).ToList();
            }
        }

        public short CodePage
        {
            get { return (short)this.GetInt(PidCodePage); }
            // Stored as an int, like the other numbers, so Write picks the number path; Write then
            // sends the code page as VtI2.
            set { this.Set(PidCodePage, (int)value); }
        }

        public string Title
        {
            get { return this.GetString(PidTitle); }
            set { this.Set(PidTitle, value); }
        }

        public string Subject
        {
            get { return this.GetString(PidSubject); }
            set { this.Set(PidSubject, value); }
        }

        public string Author
        {
            get { return this.GetString(PidAuthor); }
            set { this.Set(PidAuthor, value); }
        }

        public string KeyWords
        {
            get { return this.GetString(PidKeywords); }
            set { this.Set(PidKeywords, value); }
        }

        public string Comments
        {
            get { return this.GetString(PidComments); }
            set { this.Set(PidComments, value); }
        }

        /// <summary>
        /// Gets or sets the platform part of the template property ("Intel;1033").
        /// </summary>
        public string Platform
        {
            get { return this.GetTemplatePart(0); }
            // Rebuilds the whole template from the current Language. With "Intel;1033", setting
            // "x64" gives "x64;1033"; with an empty template it gives "x64;". Any parts after the
            // second are dropped.
            set { this.Set(PidTemplate, (value ?? string.Empty) + ";" + this.Language); }
        }

        /// <summary>
        /// Gets or sets the language part of the template property ("Intel;1033").
        /// </summary>
        public string Language
        {
            get { return this.GetTemplatePart(1); }
            // Same rebuild from the current Platform: with "Intel;1033", setting "1031" gives
            // "Intel;1031".
            set { this.Set(PidTemplate, this.Platform + ";" + (value ?? string.Empty)); }
        }

        public string PackageCode
        {
            // The package code lives in the revision number property.
            get { return this.GetString(PidRevNumber); }
            set { this.Set(PidRevNumber, value); }
        }

        /// <summary>
        /// Gets or sets the page count, which holds the installer schema of the package.
        /// </summary>
        public int PageCount
        {
            get { return this.GetInt(PidPageCount); }
            set { this.Set(PidPageCount, value); }
        }

        public int Security
        {
            get { return this.GetInt(PidSecurity); }
            set { this.Set(PidSecurity, value); }
        }

        /// <summary>
        /// Gets or sets the word count, the source image type flags, as decimal text. Text that is
        /// no number leaves the value as it is.
        /// </summary>
        public string ImageType
        {
            get
            {
                // A missing or non-number value shows as "0".
                return this.GetInt(PidWordCount).ToString(CultureInfo.InvariantCulture);
            }

            set
            {
                int imageType;
                // Integer style allows surrounding white space and a sign. Text such as "abc"
                // stores nothing and raises no event.
                if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out imageType))
                {
                    this.Set(PidWordCount, imageType);
                }
            }
        }

        public bool IsCompressed
        {
            // Word count 2 or 10 gives true; 8 gives false.
            get { return (this.GetInt(PidWordCount) & WordCountCompressed) != 0; }
        }

        public bool IsRequireElevatedPrivileges
        {
            get
            {
                // The flag is inverted: the bit set means no elevation is needed, so word count 10
                // gives false and 2 gives true.
                return (this.GetInt(PidWordCount) & WordCountNoElevation) == 0;
            }

            set
            {
                int wordCount = this.GetInt(PidWordCount);
                // True clears the bit and false sets it, keeping the other bits: 2 set to false
                // becomes 10.
                this.Set(PidWordCount, value ? wordCount & ~WordCountNoElevation : wordCount | WordCountNoElevation);
            }
        }

        public string LastSavedBy
        {
            // These read-only properties are never set, so Write never sends them; they change
            // only through Read.
            get { return this.GetString(PidLastAuthor); }
        }

        public string CreateDate
        {
            get { return this.GetDate(PidCreateDtm); }
        }

        public string LastSaved
        {
            get { return this.GetDate(PidLastSaveDtm); }
        }

        public string LastPrinted
        {
            get { return this.GetDate(PidLastPrinted); }
        }

        /// <summary>
        /// Reads every property of the summary information of an open database.
        /// </summary>
        internal void Read(uint database)
        {
            uint summary;
            // An update count of zero opens the stream for reading only.
            MsiPInvoke.Check(MsiPInvoke.MsiGetSummaryInformationW(database, null, 0, out summary), "MsiGetSummaryInformation");
            try
            {
                // Cleared first so a property the package lacks does not keep a value from an
                // earlier read.
                this.values.Clear();
                foreach (uint property in new[] { PidCodePage, PidTitle, PidSubject, PidAuthor, PidKeywords, PidComments, PidTemplate, PidLastAuthor, PidRevNumber, PidLastPrinted, PidCreateDtm, PidLastSaveDtm, PidPageCount, PidWordCount, PidSecurity })
                {
                    uint dataType;
                    int intValue;
                    long fileTime = 0;
                    // The buffer starts at 1024 characters. On ErrorMoreData, size holds the
                    // needed length without the terminator, so one is added before the second
                    // call.
                    uint size = 1024;
                    var text = new StringBuilder((int)size);
                    uint result = MsiPInvoke.MsiSummaryInfoGetPropertyW(summary, property, out dataType, out intValue, ref fileTime, text, ref size);
                    if (result == MsiPInvoke.ErrorMoreData)
                    {
                        size++;
                        text = new StringBuilder((int)size);
                        result = MsiPInvoke.MsiSummaryInfoGetPropertyW(summary, property, out dataType, out intValue, ref fileTime, text, ref size);
                    }

                    MsiPInvoke.Check(result, "MsiSummaryInfoGetProperty");
                    // Other data types, such as an empty property, store nothing, and the getters
                    // then return an empty string or 0.
                    switch (dataType)
                    {
                        case MsiPInvoke.VtI2:
                        case MsiPInvoke.VtI4:
                            this.values[property] = intValue;
                            break;
                        case MsiPInvoke.VtLpstr:
                            this.values[property] = text.ToString();
                            break;
                        case MsiPInvoke.VtFiletime:
                            this.values[property] = DateTime.FromFileTimeUtc(fileTime);
                            break;
                    }
                }

                // Taking the snapshot here makes freshly read values count as unchanged.
                this.AcceptChanges();
            }
            finally
            {
                // Runs even when Check throws, so the handle is always closed.
                MsiPInvoke.Close(summary);
            }
        }

        /// <summary>
        /// Writes the changed properties into the summary information of a database open for
        /// writing.
        /// </summary>
        internal void Write(uint database)
        {
            List<uint> properties = this.Changed.ToList();
            // With nothing changed, no write handle is opened.
            if (properties.Count == 0)
            {
                return;
            }

            uint summary;
            // The update count is the number of properties to be set.
            MsiPInvoke.Check(MsiPInvoke.MsiGetSummaryInformationW(database, null, (uint)properties.Count, out summary), "MsiGetSummaryInformation");
            try
            {
                foreach (uint property in properties)
                {
                    object value = this.values[property];
                    long fileTime = 0;
                    // Setters only ever store ints or strings, and dates from Read equal their
                    // snapshot, so only these two kinds arrive here. Ints go as VtI4 except the
                    // code page, which goes as VtI2; a null string goes as empty text.
                    uint result = value is int
                        ? MsiPInvoke.MsiSummaryInfoSetPropertyW(summary, property, property == PidCodePage ? MsiPInvoke.VtI2 : MsiPInvoke.VtI4, (int)value, ref fileTime, null)
                        : MsiPInvoke.MsiSummaryInfoSetPropertyW(summary, property, MsiPInvoke.VtLpstr, 0, ref fileTime, (string)value ?? string.Empty);
                    MsiPInvoke.Check(result, "MsiSummaryInfoSetProperty");
                }

                // Persist commits the stream into the database; the database itself still has to
                // be committed by the caller.
                MsiPInvoke.Check(MsiPInvoke.MsiSummaryInfoPersist(summary), "MsiSummaryInfoPersist");
            }
            finally
            {
                MsiPInvoke.Close(summary);
            }
        }

        /// <summary>
        /// The written properties now stand in the package.
        /// </summary>
        internal void AcceptChanges()
        {
            // Replaces the snapshot wholesale, so Changed is empty until the next set.
            this.saved.Clear();
            foreach (KeyValuePair<uint, object> value in this.values)
            {
                this.saved.Add(value.Key, value.Value);
            }
        }

        private void Set(uint property, object value)
        {
            this.values[property] = value;
            // Raised on every set, even when the value is the same as before.
            if (this.SummaryInfoChanged != null)
            {
                this.SummaryInfoChanged(this, EventArgs.Empty);
            }
        }

        private string GetString(uint property)
        {
            object value;
            // A stored value of another type reads as an empty string.
            return this.values.TryGetValue(property, out value) ? value as string ?? string.Empty : string.Empty;
        }

        private int GetInt(uint property)
        {
            object value;
            return this.values.TryGetValue(property, out value) && value is int ? (int)value : 0;
        }

        private string GetDate(uint property)
        {
            object value;
            // Stored in UTC, shown in local time using the current culture's format; a missing
            // date gives an empty string.
            return this.values.TryGetValue(property, out value) && value is DateTime ? ((DateTime)value).ToLocalTime().ToString(CultureInfo.CurrentCulture) : string.Empty;
        }

        private string GetTemplatePart(int index)
        {
            // A template without ';', such as "Intel", has a single part, so the language reads as
            // empty.
            string[] parts = this.GetString(PidTemplate).Split(';');
            return parts.Length > index ? parts[index] : string.Empty;
        }
    }
}
