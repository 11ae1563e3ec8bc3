/*
 * Deriving from VcenterException lets catch blocks for vCenter failures also take the case of a
 * datastore short of space.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A datastore has less free space than an operation needs.
    /// </summary>
    [Serializable]
    public class VcenterNotEnoughSpaceException : VcenterException
    {
        public VcenterNotEnoughSpaceException(string message)
            : base(message)
        {
        }

        public VcenterNotEnoughSpaceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The serialization constructor lets the [Serializable] exception be rebuilt by a
        /// formatter.
        /// </summary>
        protected VcenterNotEnoughSpaceException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
