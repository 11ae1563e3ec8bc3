using System;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// An operation on a VHD or VHDX file failed; the inner exception, where there is one, tells
    /// why.
    /// </summary>
    [Serializable]
    public class VhdException : Exception
    {
        public VhdException(string message)
            : base(message)
        {
        }

        public VhdException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
