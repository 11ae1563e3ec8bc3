/*
 * Reports a configuration file download failure as a VcenterException, with the usual constructors
 * for a message, a message with its cause, and serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A virtual machine configuration file could not be downloaded from a datastore.
    /// </summary>
    [Serializable]
    public class ConfigurationFileDownloadFailedException : VcenterException
    {
        public ConfigurationFileDownloadFailedException(string message)
            : base(message)
        {
        }

        public ConfigurationFileDownloadFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Needed with [Serializable] so the exception can be rebuilt when it is deserialized.
        /// </summary>
        protected ConfigurationFileDownloadFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
