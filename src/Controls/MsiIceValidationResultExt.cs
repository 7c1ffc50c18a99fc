namespace Tordadex.MsiEditor.Wpf.Controls
{
    using System;
    using System.Linq;


    using MsiIceValidationResult = Tordadex.MsiEditor.Model.MsiIceValidationResult;

    /// <summary>
    /// ICE validation result with composite key
    /// </summary>
    public class MsiIceValidationResultExt : MsiIceValidationResult
    {
        /// <summary>
        /// Specify <see cref="MsiIceValidationResult"/> instance initialization procedure
        /// </summary>
        /// <param name="x">Ice validation result</param>
        public MsiIceValidationResultExt(MsiIceValidationResult x)
        {
            this.Column = x.Column;
            this.Cub = x.Cub;
            this.Key = x.Key;
            this.Description = x.Description;
            this.Help = x.Help;
            this.Ice = x.Ice;
            this.Table = x.Table;
            this.Type = x.Type;
        }

        /// <summary>
        /// Gets key(s) associated with the result as string.
        /// </summary>
        public string KeyString
        {
            get
            {
                // A null or empty Key yields an empty string. Aggregate with no seed throws on an
                // empty sequence, so both checks must stay before it.
                if (this.Key == null)
                {
                    return string.Empty;
                }

                if (!this.Key.Any())
                {
                    return string.Empty;
                }

                // Keys are joined with single spaces. A single key comes back unchanged, with no
                // separator.
                return this.Key.Aggregate((summ, x) => summ + " " + x);
            }
        }
    }
}
