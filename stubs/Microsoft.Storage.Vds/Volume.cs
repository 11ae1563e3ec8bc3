// Stand-in for Microsoft.Storage.Vds.Volume (IVdsVolume) of the VDS interop library: a volume of the
// in-memory service. A test describes where it lies with AddPlex; Delete takes its partitions away.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Storage.Vds
{
    public class Volume : IDisposable
    {
        private readonly List<VolumePlex> _plexes = new List<VolumePlex>();
        private readonly List<string> _accessPaths = new List<string>();

        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>The volume device, \\?\GLOBALROOT\Device\HarddiskVolumeN.</summary>
        public string Name { get; set; }

        public string Label { get; set; }

        public bool IsMounted { get; set; } = true;

        /// <summary>' ' when the volume has no letter.</summary>
        public char DriveLetter { get; set; } = ' ';

        public ulong AllocationUnitSize { get; set; } = 4096;

        public ulong TotalAllocationUnits { get; set; }

        public ulong AvailableAllocationUnits { get; set; }

        public VolumeFlags Flags { get; set; }

        public VolumeType Type { get; set; } = VolumeType.Simple;

        public FileSystemType FileSystemType { get; set; } = FileSystemType.Ntfs;

        public VolumeStatus Status { get; set; } = VolumeStatus.Online;

        public ICollection<string> AccessPaths => _accessPaths.ToList();

        public Collection<VolumePlex> Plexes => new Collection<VolumePlex>(_plexes);

        internal Pack Pack { get; set; }

        internal IEnumerable<VolumePlex> PlexList => _plexes;

        /// <summary>A plex of this volume made of the extents (their volume and plex ids are set).</summary>
        public VolumePlex AddPlex(params DiskExtent[] extents)
        {
            var plex = new VolumePlex();
            uint member = 0;
            foreach (DiskExtent extent in extents)
            {
                extent.Type = DiskExtentType.Data;
                extent.VolumeId = Id;
                extent.PlexId = plex.Id;
                extent.MemberIndex = member++;
                plex.Add(extent);
            }

            _plexes.Add(plex);
            return plex;
        }

        /// <summary>
        /// All free space counts as reclaimable here, whereas the real query can return less
        /// because unmovable files limit a shrink.
        /// </summary>
        public ulong QueryMaxReclaimableBytes()
        {
            return AvailableAllocationUnits * AllocationUnitSize;
        }

        /// <summary>
        /// The second argument is ignored, and only the unit counts change, not the partition size
        /// or the disk's extents. For example, removing 10,000 bytes with 4096-byte units takes off
        /// 2 units.
        /// </summary>
        public Async Shrink(ulong numberOfBytesToRemove, ulong reserved)
        {
            ulong units = numberOfBytesToRemove / AllocationUnitSize;
            if (numberOfBytesToRemove > QueryMaxReclaimableBytes())
            {
                throw new VdsException("Cannot shrink by more than the free space");
            }

            TotalAllocationUnits -= units;
            AvailableAllocationUnits -= units;
            return new Async(null, null, null);
        }

        /// <summary>Removes the volume and the partitions under it.</summary>
        public void Delete(bool forceDismount)
        {
            var service = Pack?.Provider?.Service ?? throw new VdsException("The volume belongs to no pack");
            foreach (DiskExtent extent in _plexes.SelectMany(p => p.ExtentList).ToList())
            {
                Disk disk = service.FindDisk(extent.DiskId);
                Advanced.Partition partition = disk.PartitionList.FirstOrDefault(p => p.Offset == extent.Offset);
                partition?.Delete(true, true);
            }

            Pack?.Remove(this);
        }

        public void AddAccessPath(string path)
        {
            _accessPaths.Add(path);
        }

        public void DeleteAccessPath(string path, bool force)
        {
            if (!_accessPaths.Remove(path))
            {
                throw new VdsException("No access path " + path);
            }
        }

        /// <summary>
        /// Completes at once and ignores force, quickFormat and enableCompression; only the file
        /// system type, label and unit counts change.
        /// </summary>
        public Async BeginFormat(FileSystemType type, string label, uint unitAllocationSize, bool force, bool quickFormat, bool enableCompression, AsyncCallback callback, object state)
        {
            FileSystemType = type;
            Label = label;
            if (unitAllocationSize != 0)
            {
                ulong bytes = TotalAllocationUnits * AllocationUnitSize;
                AllocationUnitSize = unitAllocationSize;
                TotalAllocationUnits = bytes / unitAllocationSize;
            }

            AvailableAllocationUnits = TotalAllocationUnits;
            return new Async(null, callback, state);
        }

        public void EndFormat(Async async)
        {
            Async.End<object>(async);
        }

        public void ClearFlags(VolumeFlags flags)
        {
            Flags &= ~flags;
        }

        public void Dispose()
        {
        }
    }
}
