using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>
    /// Validation for eddiging path.
    /// </summary>
    public class PathValidation : ValidationRule
    {
        public PathValidation()
            : base()
        {
            // Also validates when the value first arrives from the source, so an empty initial
            // path is flagged before the user types.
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
                // The optional group may match nothing, so a value passes when it ends in ".xml".
                // "C:\lib\a.xml" passes, "myxml" and "a.xml.txt" fail.
                string txt = "([a-zA-Z]:(\\w+)*\\[a-zA-Z0_9]+)?\\.xml$";
                // The cast throws for a non-string value and the exception is rethrown unchanged.
                // Null counts as empty.
                if (string.IsNullOrEmpty((string)value))
                {
                    return new ValidationResult(false, "This value can't be empty");
                }
                else if (!new Regex(txt).IsMatch((string)value))
                {
                    return new ValidationResult(false, "This value is not valid path to scriptlet file");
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
