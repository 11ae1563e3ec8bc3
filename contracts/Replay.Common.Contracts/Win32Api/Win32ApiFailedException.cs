using System;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// A call into the operating system failed.
    /// </summary>
    public class Win32ApiFailedException : Exception
    {
        public Win32ApiFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
