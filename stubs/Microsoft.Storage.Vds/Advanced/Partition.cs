// Stand-in for Microsoft.Storage.Vds.Advanced.Partition (VDS_PARTITION_PROP) of the VDS interop
// library: a partition of a disk of the in-memory service, in bytes.
using System;

namespace Microsoft.Storage.Vds.Advanced
{
    public abstract class Partition
    {
        public abstract PartitionStyle Style { get; }

        public ulong Offset { get; set; }

        public ulong Size { get; set; }

        internal Disk Disk { get; set; }

        /// <summary>Removes the partition and the volume on it.</summary>
        public void Delete(bool force, bool forceProtected)
        {
            if (Disk == null)
            {
                throw new VdsException("The partition is not on a disk");
            }

            Disk.Remove(this);
            Disk = null;
        }
    }
}
