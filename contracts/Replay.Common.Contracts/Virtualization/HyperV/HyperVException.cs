using System;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// A Hyper-V operation failed; the inner exception, where there is one, tells why.
    /// </summary>
    [Serializable]
    public class HyperVException : Exception
    {
        public HyperVException(string message)
            : base(message)
        {
        }

        public HyperVException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
