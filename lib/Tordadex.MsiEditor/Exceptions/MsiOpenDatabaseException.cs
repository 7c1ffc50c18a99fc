using System;

namespace Tordadex.MsiEditor.Exceptions
{
    /// <summary>
    /// The package could not be opened: a missing file, or a file that is no Windows Installer database.
    /// </summary>
    public class MsiOpenDatabaseException : MsiException
    {
        public MsiOpenDatabaseException(string message)
            : base(message)
        {
        }

        public MsiOpenDatabaseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
