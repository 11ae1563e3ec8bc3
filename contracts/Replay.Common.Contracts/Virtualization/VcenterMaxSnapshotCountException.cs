using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// The virtual machine already has as many snapshots as the host allows.
    /// </summary>
    [Serializable]
    public class VcenterMaxSnapshotCountException : VcenterException
    {
        public VcenterMaxSnapshotCountException(string message)
            : base(message)
        {
        }

        public VcenterMaxSnapshotCountException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected VcenterMaxSnapshotCountException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
