using System;

namespace Replay.Common.Contracts.AD
{
    /// <summary>
    /// Domain credentials were rejected, or the domain could not be reached to check them.
    /// </summary>
    public class DomainValidationException : Exception
    {
        public DomainValidationException(string message)
            : base(message)
        {
        }
    }
}
