using System;

namespace Replay.Common.Contracts.Utilities.Validation
{
    /// <summary>
    /// An IP address, CIDR prefix or subnet mask is not well formed.
    /// </summary>
    public class IpAddressFormatException : FormatException
    {
        public IpAddressFormatException(string message)
            : base(message)
        {
        }
    }
}
