/*
 * Rejects a null or empty string in a WPF binding and accepts every other string.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>
    /// Validation for name's editing
    /// </summary>
    public class NameValidation : ValidationRule
    {
        public NameValidation()
            : base()
        {
            // Runs the check when the binding first pushes a value into the control, so an empty
            // field is flagged as soon as the form opens.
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
                // The cast throws InvalidCastException for a non-string value, and the catch
                // rethrows it unchanged.
                if (string.IsNullOrEmpty((string)value))
                {
                    return new ValidationResult(false, "This value can't be empty");
                }
            }
            catch (Exception)
            {
                throw;
            }
            return new ValidationResult(true, "All ok");
        }
    }
}
