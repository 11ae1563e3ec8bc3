// Stand-in for Microsoft.Storage.Vds.Pack (IVdsPack) of the VDS interop library: a group of disks
// and the volumes on them. A test adds disks and volumes with Add; AddDisk, BeginCreateVolume and
// MigrateDisks change the in-memory service as VDS would change the machine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Storage.Vds
{
    public class Pack : IDisposable
    {
        private readonly List<Disk> _disks = new List<Disk>();
        private readonly List<Volume> _volumes = new List<Volume>();

        public string Name { get; set; }

        public Guid Id { get; set; } = Guid.NewGuid();

        public PackStatus Status { get; set; } = PackStatus.Online;

        public Collection<Disk> Disks => new Collection<Disk>(_disks);

        public Collection<Volume> Volumes => new Collection<Volume>(_volumes);

        internal SoftwareProvider Provider { get; set; }

        internal IEnumerable<Disk> DiskList => _disks;

        internal IEnumerable<Volume> VolumeList => _volumes;

        private Service Service => Provider?.Service ?? throw new VdsException("The pack belongs to no service");

        public void Add(Disk disk)
        {
            disk.Pack?._disks.Remove(disk);
            disk.Pack = this;
            _disks.Add(disk);
        }

        public void Add(Volume volume)
        {
            volume.Pack = this;
            _volumes.Add(volume);
        }

        /// <summary>Takes a disk without a pack into this pack, initialized with the style.</summary>
        public void AddDisk(Guid diskId, PartitionStyle partitionStyle, bool asHotSpare)
        {
            Disk disk = Service.FindDisk(diskId);
            if (disk.Pack != null)
            {
                throw new VdsException("The disk already belongs to a pack");
            }

            Service.RemoveUnallocated(disk);
            disk.PartitionStyle = partitionStyle;
            Add(disk);
        }

        /// <summary>
        /// A simple volume: a data partition of the requested size in the first free extent big
        /// enough on the one input disk.
        /// </summary>
        public Async BeginCreateVolume(VolumeType type, InputDisk[] inputDisks, uint stripeSize, AsyncCallback callback, object state)
        {
            if (type != VolumeType.Simple || inputDisks.Length != 1)
            {
                throw new VdsException("Only simple volumes on one disk can be created");
            }

            Disk disk = _disks.FirstOrDefault(d => d.Id == inputDisks[0].DiskId) ?? throw new VdsException("The disk is not in this pack");
            DiskExtent free = disk.Extents.FirstOrDefault(e => e.Type == DiskExtentType.Free && e.Size >= inputDisks[0].Size)
                ?? throw new VdsException("Not enough space");
            Volume volume = disk.CreateDataPartition(free.Offset, inputDisks[0].Size);
            return new Async(volume, callback, state);
        }

        public Volume EndCreateVolume(Async async)
        {
            return Async.End<Volume>(async);
        }

        /// <summary>Moves the disks into the pack with the target id.</summary>
        public void MigrateDisks(Guid[] diskIds, Guid targetPackId, bool force, bool queryOnly)
        {
            Pack target = Service.AllPacks().FirstOrDefault(p => p.Id == targetPackId) ?? throw new VdsException("No pack " + targetPackId);
            if (queryOnly)
            {
                return;
            }

            foreach (Guid diskId in diskIds)
            {
                target.Add(_disks.First(d => d.Id == diskId));
            }
        }

        public void Dispose()
        {
        }

        internal void Remove(Volume volume)
        {
            _volumes.Remove(volume);
        }

        internal void Remove(Disk disk)
        {
            _disks.Remove(disk);
        }
    }
}
