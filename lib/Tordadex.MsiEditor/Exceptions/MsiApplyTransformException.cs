using System;

namespace Tordadex.MsiEditor.Exceptions
{
    /// <summary>
    /// A transform could not be applied to the package: it is no transform, or it does not fit.
    /// </summary>
    public class MsiApplyTransformException : MsiException
    {
        public MsiApplyTransformException(string message)
            : base(message)
        {
        }

        public MsiApplyTransformException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
