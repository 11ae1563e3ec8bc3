/*
 * Signals that a machine could not be built from its uploaded configuration files. It derives from
 * VcenterException, so a handler catching that type also catches this one.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A virtual machine could not be created from its uploaded configuration files.
    /// </summary>
    [Serializable]
    public class VirtualMachineCreationFromFileFailedException : VcenterException
    {
        public VirtualMachineCreationFromFileFailedException(string message)
            : base(message)
        {
        }

        public VirtualMachineCreationFromFileFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from its serialized state when it is deserialized.
        /// </summary>
        protected VirtualMachineCreationFromFileFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
