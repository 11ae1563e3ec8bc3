using System;

namespace Replay.Common.Contracts.Cloud
{
    /// <summary>
    /// A cloud storage operation failed; each provider throws its own subclass.
    /// </summary>
    public class CloudProviderException : Exception
    {
        public CloudProviderException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
