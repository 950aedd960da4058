using System;

namespace Cirrious.CrossCore.Exceptions
{
    /// <summary>
    /// Thrown when a command or view-model operation is refused.
    /// </summary>
    public class MvxException : Exception
    {
        public MvxException(string message)
            : base(message)
        {
        }
    }
}
