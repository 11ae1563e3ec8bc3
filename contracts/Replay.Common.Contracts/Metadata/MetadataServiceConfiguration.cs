using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// Settings of a metadata cache: how many extra loads a read may make, and how often the
    /// cached entry is reloaded.
    /// </summary>
    [DataContract]
    public class MetadataServiceConfiguration
    {
        /// <summary>
        /// DataContractSerializer skips constructors, so members absent from stored data keep
        /// their type's default rather than these.
        /// </summary>
        public MetadataServiceConfiguration()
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
