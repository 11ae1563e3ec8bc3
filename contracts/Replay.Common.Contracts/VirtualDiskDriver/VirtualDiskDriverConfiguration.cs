using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.VirtualDiskDriver
{
    /// <summary>
    /// Settings of the virtual-disk driver service.
    /// </summary>
    [DataContract]
    public class VirtualDiskDriverConfiguration
    {
        public VirtualDiskDriverConfiguration()
        {
            MountTimeout = TimeSpan.FromSeconds(30);
        }

        /// <summary>How long a timed mount waits for its mount point to appear.</summary>
        [DataMember]
        public TimeSpan MountTimeout { get; set; }
    }
}
