using System;

namespace Tordadex.MsiEditor.Exceptions
{
    /// <summary>
    /// A failure of the core while working on a package.
    /// </summary>
    public class MsiException : Exception
    {
        public MsiException(string message)
            : base(message)
        {
        }

        public MsiException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
