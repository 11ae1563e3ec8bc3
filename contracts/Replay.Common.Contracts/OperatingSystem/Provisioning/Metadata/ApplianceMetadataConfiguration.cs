using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata
{
    /// <summary>
    /// Settings of the appliance metadata cache: how many extra loads a read may make, and how
    /// often the cached entries are reloaded.
    /// </summary>
    [DataContract]
    public class ApplianceMetadataConfiguration
    {
        /// <summary>
        /// DataContractSerializer skips constructors, so members absent from stored data keep
        /// their type's default rather than these.
        /// </summary>
        public ApplianceMetadataConfiguration()
        {
            RetryCount = 2;
            UpdateTimeout = TimeSpan.FromMinutes(5);
        }

        [DataMember]
        public int RetryCount { get; set; }

        [DataMember]
        public TimeSpan UpdateTimeout { get; set; }
    }
}
