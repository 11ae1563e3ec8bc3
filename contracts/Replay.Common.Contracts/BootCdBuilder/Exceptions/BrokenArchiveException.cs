using System;

namespace Replay.Common.Contracts.BootCdBuilder.Exceptions
{
    /// <summary>
    /// An archive could not be read or unpacked.
    /// </summary>
    public class BrokenArchiveException : Exception
    {
        public BrokenArchiveException(string message)
            : base(message)
        {
        }
    }
}
