using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A vCenter or ESXi server refused or failed an operation.
    /// </summary>
    [Serializable]
    public class VcenterException : Exception
    {
        public VcenterException(string message)
            : base(message)
        {
        }

        public VcenterException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected VcenterException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
