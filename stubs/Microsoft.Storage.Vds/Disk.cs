// Stand-in for Microsoft.Storage.Vds.Disk (IVdsDisk) of the VDS interop library: a disk of the
// in-memory service. A test adds its partitions with Add; Extents lists them in offset order with
// the free space between FirstUsableOffset and LastUsableOffset, each data extent naming the volume
// plex on it. Extended partition containers are not listed, their logical partitions are.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Storage.Vds.Advanced;

namespace Microsoft.Storage.Vds
{
    public class Disk : IDisposable
    {
        private static readonly Guid EspType = new Guid("c12a7328-f81f-11d2-ba4b-00a0c93ec93b");
        private static readonly Guid MsrType = new Guid("e3c9e316-0b5c-4db8-817d-f92df00215ae");
        private static readonly Guid LdmMetadataType = new Guid("5808c8aa-7e8f-42e0-85d2-e1e90434cfb3");
        private static readonly Guid BasicDataType = new Guid("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7");

        private readonly List<Partition> _partitions = new List<Partition>();

        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; }

        public string FriendlyName { get; set; }

        public string AdaptorName { get; set; }

        public ulong Size { get; set; }

        /// <summary>
        /// Fixed defaults that a test may set, whereas the library reads the geometry that VDS
        /// reports for the disk.
        /// </summary>
        public uint BytesPerSector { get; set; } = 512;

        public uint SectorsPerTrack { get; set; } = 63;

        public uint TracksPerCylinder { get; set; } = 255;

        /// <summary>FILE_DEVICE_DISK (7) for a disk.</summary>
        public uint DeviceType { get; set; } = 7;

        /// <summary>The MEDIA_TYPE: 12 for fixed media.</summary>
        public uint MediaType { get; set; } = 12;

        public DiskStatus Status { get; set; } = DiskStatus.Online;

        public PartitionStyle PartitionStyle { get; set; }

        public StorageBusType BusType { get; set; }

        public DiskFlags Flags { get; set; }

        public uint Signature { get; set; }

        public ulong FirstUsableOffset { get; set; } = 0x100000;

        /// <summary>Where usable space ends; the disk's size when 0.</summary>
        public ulong LastUsableOffset { get; set; }

        /// <summary>
        /// Rebuilt from the partitions added here on every read, whereas the library's Disk asks
        /// VDS for the disk's layout.
        /// </summary>
        public DiskExtent[] Extents => BuildExtents();

        internal Pack Pack { get; set; }

        internal IEnumerable<Partition> PartitionList => _partitions;

        public void Add(Partition partition)
        {
            partition.Disk = this;
            _partitions.Add(partition);
        }

        public void SetFlags(DiskFlags flags)
        {
            Flags |= flags;
        }

        public void ClearFlags(DiskFlags flags)
        {
            Flags &= ~flags;
        }

        /// <summary>
        /// Does nothing here, whereas the library's Disk releases its VDS object when it is
        /// disposed.
        /// </summary>
        public void Dispose()
        {
        }

        internal void Remove(Partition partition)
        {
            _partitions.Remove(partition);
            foreach (Volume volume in VolumesOn(partition).ToList())
            {
                volume.Pack?.Remove(volume);
            }
        }

        internal IEnumerable<Volume> VolumesOn(Partition partition)
        {
            return (Pack?.VolumeList ?? Enumerable.Empty<Volume>())
                .Where(v => v.PlexList.Any(p => p.ExtentList.Any(e => e.DiskId == Id && e.Offset == partition.Offset)));
        }

        /// <summary>A data partition with a new NTFS volume on it, in this disk's pack.</summary>
        internal Volume CreateDataPartition(ulong offset, ulong size)
        {
            if (PartitionStyle == PartitionStyle.Gpt)
            {
                Add(new GptPartition { Offset = offset, Size = size, GptPartitionType = BasicDataType, GptPartitionId = Guid.NewGuid() });
            }
            else
            {
                Add(new MbrPartition { Offset = offset, Size = size, MbrPartitionType = 0x07 });
            }

            return CreateVolume(offset, size);
        }

        internal Volume CreateVolume(ulong offset, ulong size)
        {
            var pack = Pack ?? throw new VdsException("The disk belongs to no pack");
            var volume = new Volume { Name = @"\\?\GLOBALROOT\Device\HarddiskVolume" + (pack.Provider.Service.AllVolumes().Count() + 1), TotalAllocationUnits = size / 4096, AvailableAllocationUnits = size / 4096 };
            volume.AddPlex(new DiskExtent { DiskId = Id, Offset = offset, Size = size });
            pack.Add(volume);
            return volume;
        }

        private DiskExtent[] BuildExtents()
        {
            var extents = new List<DiskExtent>();
            if (PartitionStyle == PartitionStyle.Unknown)
            {
                return extents.ToArray();
            }

            ulong cursor = FirstUsableOffset;
            ulong end = LastUsableOffset != 0 ? LastUsableOffset : Size;
            foreach (Partition partition in _partitions.Where(p => !IsContainer(p)).OrderBy(p => p.Offset))
            {
                AddFree(extents, cursor, partition.Offset);
                var extent = new DiskExtent { DiskId = Id, Type = TypeOf(partition), Offset = partition.Offset, Size = partition.Size };
                foreach (Volume volume in VolumesOn(partition))
                {
                    foreach (VolumePlex plex in volume.PlexList)
                    {
                        foreach (DiskExtent own in plex.ExtentList.Where(e => e.DiskId == Id && e.Offset == partition.Offset))
                        {
                            extent.VolumeId = volume.Id;
                            extent.PlexId = plex.Id;
                            extent.MemberIndex = own.MemberIndex;
                        }
                    }
                }

                extents.Add(extent);
                cursor = Math.Max(cursor, partition.Offset + partition.Size);
            }

            AddFree(extents, cursor, end);
            return extents.ToArray();
        }

        private void AddFree(List<DiskExtent> extents, ulong from, ulong to)
        {
            if (to > from)
            {
                extents.Add(new DiskExtent { DiskId = Id, Type = DiskExtentType.Free, Offset = from, Size = to - from });
            }
        }

        private static bool IsContainer(Partition partition)
        {
            var mbr = partition as MbrPartition;
            return mbr != null && (mbr.MbrPartitionType == 0x05 || mbr.MbrPartitionType == 0x0F || mbr.MbrPartitionType == 0x85);
        }

        private static DiskExtentType TypeOf(Partition partition)
        {
            var gpt = partition as GptPartition;
            if (gpt == null)
            {
                return DiskExtentType.Data;
            }

            if (gpt.GptPartitionType == EspType)
            {
                return DiskExtentType.Esp;
            }

            if (gpt.GptPartitionType == MsrType)
            {
                return DiskExtentType.Msr;
            }

            return gpt.GptPartitionType == LdmMetadataType ? DiskExtentType.Ldm : DiskExtentType.Data;
        }
    }
}
