using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects
{
    /// <summary>
    /// Which RAID controller provider to use, and the retry settings of its WMI sessions.
    /// </summary>
    [DataContract]
    public class StorageObjectsProviderFactoryConfiguration
    {
        /// <summary>
        /// DataContractSerializer skips constructors, so members absent from stored data keep
        /// their type's default rather than these.
        /// </summary>
        public StorageObjectsProviderFactoryConfiguration()
        {
            UseLsiProvider = true;
            RetryCount = 3;
            RetryWaitTimeout = TimeSpan.FromMinutes(3);
        }

        [DataMember]
        public bool UseLsiProvider { get; set; }

        [DataMember]
        public uint RetryCount { get; set; }

        [DataMember]
        public TimeSpan RetryWaitTimeout { get; set; }
    }
}
