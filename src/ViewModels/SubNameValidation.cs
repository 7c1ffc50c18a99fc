/*
 * Rejects, in a WPF binding, a string that is null, empty or contains a space; any other string
 * passes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>
    /// Validation for name's editing.
    /// </summary>
    public class SubNameValidation : ValidationRule
    {
        public SubNameValidation()
            : base()
        {
            // Checks as soon as the binding first fills the control, not only after the user edits
            // it.
            ValidatesOnTargetUpdated = true;
        }

        /// <summary>
        /// Validating changing value.
        /// </summary>
        /// <param name="value">Str[ing collection]</param>
        /// <param name="cultureInfo">Choosen culture information.</param>
        /// <returns>Validation result</returns>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            try
            {
                // Only the space character is tested. For example, "Fix Table" fails and
                // "FixTable" passes.
                if (string.IsNullOrEmpty((string)value)) { return new ValidationResult(false, "This value can't be empty"); }
                else if (((string)value).Contains(" ")) { return new ValidationResult(false, "This value can't have whitespaces"); }
            }
            catch (Exception)
            {
                // Rethrows unchanged, so a cast failure on a non-string value reaches the binding.
                throw;
            }
            return new ValidationResult(true, "All ok");
        }
    }
}
