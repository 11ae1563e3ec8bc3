using System;
using System.ComponentModel;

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
            ErrorCode = (innerException as Win32Exception)?.NativeErrorCode ?? 0;
        }

        /// <summary>
        /// The failed call's Win32 error code; the inner exception is a Win32Exception with it.
        /// </summary>
        public Win32ApiFailedException(string message, int errorCode)
            : this(message, new Win32Exception(errorCode))
        {
        }

        /// <summary>
        /// The Win32 error code of the failed call, 0 when the cause was no Win32 error.
        /// </summary>
        public int ErrorCode { get; }
    }
}
