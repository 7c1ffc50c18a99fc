using System;

namespace Tordadex.MsiEditor.Exceptions
{
    /// <summary>
    /// The package file could not be written, e.g. when saving in place or to a path that cannot be written.
    /// </summary>
    public class MsiOriginalFileIOException : MsiException
    {
        public MsiOriginalFileIOException(string message)
            : base(message)
        {
        }

        public MsiOriginalFileIOException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
