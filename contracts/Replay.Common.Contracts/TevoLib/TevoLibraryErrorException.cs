using System;

namespace Replay.Common.Contracts.TevoLib
{
    /// <summary>
    /// A failure reported by the volume driver library.
    /// </summary>
    public class TevoLibraryErrorException : Exception
    {
        public TevoLibraryErrorException(string message)
            : base(message)
        {
        }
    }
}
