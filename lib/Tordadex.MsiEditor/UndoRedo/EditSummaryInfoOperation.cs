/*
 * Keeps a summary information edit as two public lists of name and text pairs. Read turns each
 * property into text under the editor's name for it. Apply writes back only the entries whose text
 * differs, parsing the numeric and boolean ones. OldValues may list fewer names than NewValues,
 * and Undo leaves the names it lacks as they are.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Tordadex.MsiEditor.UndoRedo
{
    /// <summary>
    /// A change of the summary information. It is made after the new values are set: it keeps
    /// the old values it is given and the present ones, and <see cref="Do"/> records it in the
    /// package's history the first time.
    /// </summary>
    public class EditSummaryInfoOperation : BaseUndoRedo
    {
        /// <summary>
        /// This order sets the order of both lists and of Apply's writes. "Schema" reads and writes
        /// PageCount, and "RequireElevatedPriv" is Read's default case.
        /// </summary>
        private static readonly string[] Names = { "Title", "Author", "Subject", "Comments", "Keywords", "Language", "PackageCode", "CodePage", "Platform", "Schema", "Security", "ImageType", "RequireElevatedPriv" };

        public EditSummaryInfoOperation()
        {
            this.Type = OperationType.UpdateRow;
        }

        public EditSummaryInfoOperation(Msi msi, Hashtable oldValues)
            : this()
        {
            this.Msi = msi;
            this.TableName = "Summary Information";
            this.Description = "Edit summary information";
            // Only names the hashtable holds become old values, in Names order; a hashtable with
            // just "Title" and "Author" gives two entries, so undo rewrites only those two.
            this.OldValues = Names.Where(oldValues.ContainsKey).Select(name => new SummaryValue { Name = name, Value = ToText(oldValues[name]) }).ToList();
            // Every name is read from the summary as it stands now, which already holds the edited
            // values.
            this.NewValues = Names.Select(name => new SummaryValue { Name = name, Value = Read(msi.SummaryInformation, name) }).ToList();
        }

        public List<SummaryValue> OldValues { get; set; }

        public List<SummaryValue> NewValues { get; set; }

        public override void Do()
        {
            Apply(this.Msi.SummaryInformation, this.NewValues);
            // Only a run where the history does not yet contain this operation passes it on; later
            // runs, such as a redo, just apply the values.
            if (!this.Msi.UndoRedoHistory.Contains(this))
            {
                this.Msi.UndoRedoHistory.Do(this);
            }
        }

        public override void Undo()
        {
            Apply(this.Msi.SummaryInformation, this.OldValues);
        }

        /// <summary>
        /// Left empty, so showing this operation has no effect.
        /// </summary>
        public override void View()
        {
        }

        private static string Read(MsiSummaryInformation summary, string name)
        {
            switch (name)
            {
                case "Title": return summary.Title;
                case "Author": return summary.Author;
                case "Subject": return summary.Subject;
                case "Comments": return summary.Comments;
                case "Keywords": return summary.KeyWords;
                case "Language": return summary.Language;
                case "PackageCode": return summary.PackageCode;
                case "CodePage": return ToText(summary.CodePage);
                case "Platform": return summary.Platform;
                case "Schema": return ToText(summary.PageCount);
                case "Security": return ToText(summary.Security);
                case "ImageType": return summary.ImageType;
                default: return ToText(summary.IsRequireElevatedPrivileges);
            }
        }

        private static void Apply(MsiSummaryInformation summary, IEnumerable<SummaryValue> values)
        {
            // Comparing with Read's text skips unchanged entries; if Title already equals the
            // stored text, its setter is never called.
            foreach (SummaryValue value in values.Where(value => !Equals(Read(summary, value.Name), value.Value)))
            {
                // A null value is written as an empty string, which the numeric and boolean parses
                // below do not accept.
                string text = value.Value ?? string.Empty;
                switch (value.Name)
                {
                    case "Title": summary.Title = text; break;
                    case "Author": summary.Author = text; break;
                    case "Subject": summary.Subject = text; break;
                    case "Comments": summary.Comments = text; break;
                    case "Keywords": summary.KeyWords = text; break;
                    case "Language": summary.Language = text; break;
                    case "PackageCode": summary.PackageCode = text; break;
                    // Numbers parse with the invariant culture, so the text must be plain integer
                    // text; CodePage must also fit in a short.
                    case "CodePage": summary.CodePage = short.Parse(text, CultureInfo.InvariantCulture); break;
                    case "Platform": summary.Platform = text; break;
                    case "Schema": summary.PageCount = int.Parse(text, CultureInfo.InvariantCulture); break;
                    case "Security": summary.Security = int.Parse(text, CultureInfo.InvariantCulture); break;
                    case "ImageType": summary.ImageType = text; break;
                    case "RequireElevatedPriv": summary.IsRequireElevatedPrivileges = bool.Parse(text); break;
                }
            }
        }

        /// <summary>
        /// One summary value by the name the editor gives it.
        /// </summary>
        public class SummaryValue
        {
            /// <summary>
            /// A name outside Names changes nothing in Apply, because its switch has no matching
            /// case.
            /// </summary>
            public string Name { get; set; }

            public string Value { get; set; }
        }
    }
}
