using System;
using System.Runtime.Serialization;

namespace Replay.ServiceHost.Implementation.Services
{
    /// <summary>
    /// A setting or a configured object is missing or unusable.
    /// </summary>
    [Serializable]
    public class InvalidConfigurationException : Exception
    {
        public InvalidConfigurationException(string message)
            : base(message)
        {
        }

        protected InvalidConfigurationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
