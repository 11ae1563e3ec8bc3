/*
 * Deriving from VcenterException means any catch block for vCenter failures also receives this
 * storage-policy query failure.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// The storage policy (PBM) service did not answer a profile query.
    /// </summary>
    [Serializable]
    public class PbmProfileQueryFailedException : VcenterException
    {
        public PbmProfileQueryFailedException(string message)
            : base(message)
        {
        }

        public PbmProfileQueryFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The serialization constructor lets a formatter rebuild the [Serializable] exception on
        /// the far side of a boundary.
        /// </summary>
        protected PbmProfileQueryFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
