using System;

namespace Replay.Common.Contracts.WmiApi
{
    /// <summary>
    /// A WMI call failed. <see cref="ResultCode"/> carries the method's return code when there is
    /// one, otherwise 0.
    /// </summary>
    public class WmiException : Exception
    {
        public WmiException(string message)
            : base(message)
        {
        }

        public WmiException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public WmiException(string message, uint resultCode)
            : base(message)
        {
            ResultCode = resultCode;
        }

        public uint ResultCode { get; }
    }
}
