using System;

namespace Replay.Common.Contracts.AD
{
    /// <summary>
    /// A directory could not be reached or read; the message says why in the user's words.
    /// </summary>
    public class ActiveDirectoryException : Exception
    {
        public ActiveDirectoryException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
