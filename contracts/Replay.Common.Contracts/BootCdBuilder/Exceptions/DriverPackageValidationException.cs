using System;

namespace Replay.Common.Contracts.BootCdBuilder.Exceptions
{
    /// <summary>
    /// A driver package is incomplete or one of its files cannot be read.
    /// </summary>
    public class DriverPackageValidationException : Exception
    {
        public DriverPackageValidationException(string message)
            : base(message)
        {
        }

        public DriverPackageValidationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
