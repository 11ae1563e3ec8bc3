/*
 * Adapts a VDS Disk to IVdsDisk, passing identity, size, status, geometry and flag operations
 * through to the wrapped disk. The constructor brings an offline advanced disk online and copies
 * its extents into a list. Partitions are wrapped through VdsPartitionFactory on first access and
 * cached after that, so neither list is re-read later. Reading partitions or DeviceType needs the
 * disk to be an AdvancedDisk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Storage.Vds;
using Microsoft.Storage.Vds.Advanced;

namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    using Disk = Microsoft.Storage.Vds.Disk;

    internal class VdsDisk : IVdsDisk, IDisposable
    {
        private static readonly Logging.ILogger _logger = Logging.LoggerFactory.Instance.GetCurrentClassLogger ();

        private const int FIXED_MEDIA_TYPE = 12; //Media is a fixed media disk

        /// <summary>
        /// Built once, on the first read of Partitions, and never rebuilt. With the default Lazy
        /// mode, an exception thrown while building it is cached and rethrown on every later read.
        /// </summary>
        private readonly Lazy<List<IVdsPartition>> _partitions;
        /// <summary>
        /// Filled only by BuildDiskExtentList, which runs from the constructor.
        /// </summary>
        private readonly List<IVdsDiskExtent> _extents = new List<IVdsDiskExtent> ();
        private Disk _disk;
        private Microsoft.Storage.Vds.Advanced.AdvancedDisk _advancedDisk;

        public VdsDisk (Disk disk)
        {
            _disk = disk;
            // Null when the disk is not an advanced disk; that case blocks DeviceType and
            // Partitions and skips bringing the disk online.
            _advancedDisk = disk as Microsoft.Storage.Vds.Advanced.AdvancedDisk;
            _partitions = new Lazy<List<IVdsPartition>> (GetDiskPartitionsList);

            BuildDiskExtentList ();
        }

        /// <summary>
        ///     Destructor.
        /// </summary>
        ~VdsDisk ()
        {
            Dispose (false);
        }

        public Guid Id { get { return _disk.Id; } }

        public string Name { get { return _disk.Name; } }

        public ulong Capacity { get { return _disk.Size; } }

        public ulong BytesPerSector { get { return _disk.BytesPerSector; } }

        [System.Diagnostics.CodeAnalysis.SuppressMessage ("Microsoft.Naming", "CA2204:Literals should be spelled correctly",
            MessageId = "DeviceType", Justification = "It's not a typo")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage ("Microsoft.Naming", "CA2204:Literals should be spelled correctly",
            MessageId = "AdvancedDisk", Justification = "It's not a typo")]
        public uint DeviceType
        {
            get
            {
                if (_advancedDisk == null)
                    throw new InvalidOperationException (StorageLocalization.DevicetypeIsOnlySupportedForAdvanceddiskDisks);
                // The advanced disk is cast back to Disk to read DeviceType.
                return ((Disk) _advancedDisk).DeviceType;
            }
        }

        public DiskStatus Status { get { return _disk.Status; } }

        public PartitionStyle PartitionStyle { get { return _disk.PartitionStyle; } }

        public StorageBusType BusType { get { return _disk.BusType; } }

        public ICollection<IVdsDiskExtent> Extents
        {
            get
            {
                // A read-only view over the cached list, not a copy.
                return _extents.AsReadOnly ();
            }
        }

        public ICollection<IVdsPartition> Partitions
        {
            get
            {
                return _partitions.Value.AsReadOnly ();
            }
        }

        /// <summary>
        /// Compares the raw MediaType value with the fixed-media code.
        /// </summary>
        public bool IsFixedDisk { get { return _disk.MediaType == FIXED_MEDIA_TYPE; } }

        public Disk VdsApiDisk { get { return _disk; } }

        public void ClearFlags (DiskFlags diskFlag)
        {
            _disk.ClearFlags (diskFlag);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose ()
        {
            Dispose (true);
            GC.SuppressFinalize (this);
        }

        public void SetReadOnly (bool readOnly)
        {
            if (readOnly)
                _disk.SetFlags (DiskFlags.ReadOnly);
            else
                _disk.ClearFlags (DiskFlags.ReadOnly);
        }

        public void GetDiskGeometry (out ulong bytesPerSector, out ulong sectorsPerTrack, out ulong tracksPerCylinder)
        {
            bytesPerSector = (ulong) _disk.BytesPerSector;
            sectorsPerTrack = (ulong) _disk.SectorsPerTrack;
            tracksPerCylinder = (ulong) _disk.TracksPerCylinder;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage ("Microsoft.Usage", "CA1801:ReviewUnusedParameters",
            MessageId = "disposing", Justification = "Use Dispose pattern")]
        private void Dispose (bool disposing)
        {
            if (_disk != null)
            {
                _disk.Dispose ();
                _disk = null;
                _advancedDisk = null;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage ("Microsoft.Naming", "CA2204:Literals should be spelled correctly",
            MessageId = "AdvancedDisk", Justification = "It's not a typo")]
        private List<IVdsPartition> GetDiskPartitionsList ()
        {
            if (_advancedDisk == null)
                throw new InvalidOperationException (StorageLocalization.PartitionsIsOnlySupportedForAdvanceddiskDisks);

            // Each VDS partition is wrapped through the factory, and the list is built once.
            return _advancedDisk.Partitions.Select (VdsPartitionFactory.CreatePartition).ToList ();
        }

        private void BuildDiskExtentList ()
        {
            _extents.Clear ();

            try
            {
                // An advanced disk that is not Online is brought online before its extents are
                // read, so building this object can change the disk's state.
                if (_advancedDisk != null && _disk.Status != DiskStatus.Online)
                    _advancedDisk.Online ();

                foreach (var extent in _disk.Extents)
                    _extents.Add (new VdsDiskExtent (extent));
            }
            catch (VdsException ex)
            {
                _logger.WarnException (ex, "Could not get extent information for disk {0}", _disk.Name);
            }
        }
    }
}
