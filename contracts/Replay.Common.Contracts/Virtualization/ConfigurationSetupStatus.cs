using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Whether a new machine was made from the configuration files it was given: provided, and
    /// if so the failure that made the export fall back to its own settings (none: succeeded).
    /// </summary>
    [DataContract]
    public class ConfigurationSetupStatus
    {
        [DataMember]
        public bool ConfigurationProvided { get; set; }

        [DataMember]
        public Exception FailureReason { get; set; }

        public bool ConfigurationSetupSucceeded
        {
            get { return ConfigurationProvided && FailureReason == null; }
        }
    }
}
