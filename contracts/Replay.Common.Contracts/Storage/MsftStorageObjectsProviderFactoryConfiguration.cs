using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// Settings of the storage management provider's WMI session.
    /// </summary>
    [DataContract]
    public class MsftStorageObjectsProviderFactoryConfiguration
    {
        /// <summary>
        /// DataContractSerializer skips constructors, so members absent from stored data keep
        /// their type's default rather than these.
        /// </summary>
        public MsftStorageObjectsProviderFactoryConfiguration()
        {
            RetryCount = 3;
            RetryWaitTimeout = TimeSpan.FromMinutes(3);
        }

        [DataMember]
        public uint RetryCount { get; set; }

        [DataMember]
        public TimeSpan RetryWaitTimeout { get; set; }
    }
}
