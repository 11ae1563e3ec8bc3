using System;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// The directory names an Exchange version the product does not know.
    /// </summary>
    public class UnknownExchangeVersionException : Exception
    {
        public UnknownExchangeVersionException(string serialNumber)
            : base("Unknown Exchange server version: " + serialNumber)
        {
        }
    }
}
