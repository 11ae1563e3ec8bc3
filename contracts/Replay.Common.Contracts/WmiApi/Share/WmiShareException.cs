using System;

namespace Replay.Common.Contracts.WmiApi.Share
{
    /// <summary>
    /// A share could not be created or deleted.
    /// </summary>
    public class WmiShareException : WmiException
    {
        public WmiShareException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
