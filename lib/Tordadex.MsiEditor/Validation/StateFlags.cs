using System;

namespace Tordadex.MsiEditor.Validation
{
    /// <summary>
    /// The marks a cell can carry.
    /// </summary>
    [Flags]
    public enum StateFlags
    {
        None = 0,

        /// <summary>The value differs from the one in the package.</summary>
        Modified = 1,

        /// <summary>The value does not fit the column (data validation).</summary>
        Invalid = 2,

        /// <summary>The soft validation found a problem.</summary>
        SoftInvalid = 4,

        /// <summary>An ICE reported an error for the cell.</summary>
        IceInvalid = 8,

        /// <summary>An ICE reported a warning for the cell.</summary>
        IceWarning = 16
    }
}
