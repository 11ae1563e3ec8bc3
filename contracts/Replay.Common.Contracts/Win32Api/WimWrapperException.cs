using System;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// A call into the imaging engine failed; the inner exception carries the Win32 error.
    /// </summary>
    public class WimWrapperException : Exception
    {
        public WimWrapperException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
