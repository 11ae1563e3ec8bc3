using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts
{
    /// <summary>
    /// A failure the product reports to its caller, who may retry the operation later.
    /// </summary>
    [Serializable]
    public class ReplayException : Exception
    {
        public ReplayException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ReplayException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
