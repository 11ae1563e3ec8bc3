// Stand-in for Microsoft.Storage.Vds.Advanced.AdvancedDisk (IVdsAdvancedDisk) of the VDS interop
// library: partition-level changes of a disk of the in-memory service. A new data partition gets a
// new volume in the disk's pack; Clean takes all partitions away and leaves the disk without a
// pack, uninitialized.
using System;
using System.Linq;

namespace Microsoft.Storage.Vds.Advanced
{
    public class AdvancedDisk : Disk
    {
        public Collection<Partition> Partitions => new Collection<Partition>(PartitionList);

        public void Online()
        {
            Status = DiskStatus.Online;
        }

        public Async BeginCreatePartitionMbr(ulong offset, ulong size, uint align, byte mbrPartitionType, bool bootIndicator, AsyncCallback callback, object state)
        {
            var partition = new MbrPartition { Offset = offset, Size = size, MbrPartitionType = mbrPartitionType, BootIndicator = bootIndicator };
            return Create(partition, mbrPartitionType != 0x05 && mbrPartitionType != 0x0F, callback, state);
        }

        public Async BeginCreatePartitionGpt(ulong offset, ulong size, uint align, ulong gptAttributes, Guid gptPartitionType, Guid gptPartitionId, AsyncCallback callback, object state)
        {
            var partition = new GptPartition
            {
                Offset = offset,
                Size = size,
                Attributes = gptAttributes,
                GptPartitionType = gptPartitionType,
                GptPartitionId = gptPartitionId == Guid.Empty ? Guid.NewGuid() : gptPartitionId
            };
            return Create(partition, gptPartitionType == new Guid("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7"), callback, state);
        }

        public void EndCreatePartition(IAsyncResult asyncResult, out Partition partition, out Guid volumeId)
        {
            var created = Async.End<Tuple<Partition, Guid>>(asyncResult);
            partition = created.Item1;
            volumeId = created.Item2;
        }

        public void ChangePartitionType(ulong offset, bool force, byte mbrType, Guid gptType)
        {
            Partition partition = At(offset);
            if (partition is MbrPartition mbr)
            {
                mbr.MbrPartitionType = mbrType;
            }
            else
            {
                ((GptPartition)partition).GptPartitionType = gptType;
            }
        }

        public void ChangeAttributesMbr(ulong offset, bool bootIndicator)
        {
            ((MbrPartition)At(offset)).BootIndicator = bootIndicator;
        }

        public void ChangeAttributesGpt(ulong offset, ulong attributes)
        {
            ((GptPartition)At(offset)).Attributes = attributes;
        }

        /// <summary>
        /// force, forceOem and fullClean are ignored here: every partition is deleted even when the
        /// disk holds data volumes, an ESP or OEM partitions. VDS refuses such a clean unless the
        /// matching force flag is true, and with fullClean it also writes zeros over the whole
        /// disk.
        /// </summary>
        public Async BeginCleanDisk(uint force, uint forceOem, uint fullClean, AsyncCallback callback, object state)
        {
            foreach (Partition partition in PartitionList.ToList())
            {
                partition.Delete(true, true);
            }

            if (Pack != null)
            {
                var service = Pack.Provider.Service;
                Pack.Remove(this);
                service.AddUnallocated(this);
            }

            PartitionStyle = PartitionStyle.Unknown;
            return new Async(null, callback, state);
        }

        public void EndCleanDisk(IAsyncResult asyncResult)
        {
            Async.End<object>(asyncResult);
        }

        private Async Create(Partition partition, bool withVolume, AsyncCallback callback, object state)
        {
            if (PartitionList.Any(p => p.Offset < partition.Offset + partition.Size && partition.Offset < p.Offset + p.Size && !(p is MbrPartition m && (m.MbrPartitionType == 0x05 || m.MbrPartitionType == 0x0F))))
            {
                throw new VdsException("The partition overlaps another one");
            }

            Add(partition);
            Guid volumeId = withVolume ? CreateVolume(partition.Offset, partition.Size).Id : Guid.Empty;
            return new Async(Tuple.Create(partition, volumeId), callback, state);
        }

        private Partition At(ulong offset)
        {
            return PartitionList.FirstOrDefault(p => p.Offset == offset) ?? throw new VdsException("No partition at offset " + offset);
        }
    }
}
