using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A base virtual disk file (full path) and the paths of the snapshot (differencing) files
    /// over it.
    /// </summary>
    [DataContract]
    public class VirtualDiskWithSnapshots
    {
        public VirtualDiskWithSnapshots()
        {
            Snapshots = new List<string>();
        }

        [DataMember]
        public string FullName { get; set; }

        [DataMember]
        public List<string> Snapshots { get; set; }
    }
}
