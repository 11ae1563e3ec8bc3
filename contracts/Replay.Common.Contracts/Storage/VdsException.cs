using System;

namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// A failure reported by the Virtual Disk Service, with its HRESULT (0 when unknown).
    /// </summary>
    public class VdsException : Exception
    {
        public VdsException(string message, Exception innerException)
            : this(message, 0, innerException)
        {
        }

        public VdsException(string message, int errorCode, Exception innerException)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}
