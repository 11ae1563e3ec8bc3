/*
 * Deriving from VcenterException means handlers that catch vCenter failures also receive the case
 * of a server without a valid licence.
 */
using System;
using System.Runtime.Serialization;

using Replay.Common.Contracts.Virtualization;

namespace Replay.Common.Contracts.Virtualization.VSphereApi
{
    /// <summary>
    /// The vSphere server has no valid licence.
    /// </summary>
    [Serializable]
    public class VSphereLicenseExpiredException : VcenterException
    {
        public VSphereLicenseExpiredException(string message)
            : base(message)
        {
        }

        public VSphereLicenseExpiredException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// This constructor is needed so that a formatter can rebuild the [Serializable] exception
        /// when it crosses a boundary.
        /// </summary>
        protected VSphereLicenseExpiredException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
