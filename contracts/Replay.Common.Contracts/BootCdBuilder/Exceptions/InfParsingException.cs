using System;

namespace Replay.Common.Contracts.BootCdBuilder.Exceptions
{
    /// <summary>
    /// An INF file cannot be read or lacks a required entry.
    /// </summary>
    public class InfParsingException : Exception
    {
        public InfParsingException(string message)
            : base(message)
        {
        }
    }
}
