using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A virtual machine configuration file could not be uploaded to a datastore.
    /// </summary>
    [Serializable]
    public class ConfigurationFileUploadFailedException : VcenterException
    {
        public ConfigurationFileUploadFailedException(string message)
            : base(message)
        {
        }

        public ConfigurationFileUploadFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ConfigurationFileUploadFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
