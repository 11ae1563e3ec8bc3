/*
 * Wraps Virtual Disk Service operations for one disk, named by a Guid: creating simple volumes and
 * MBR or GPT partitions, deleting the extended partition with its logical partitions, and changing
 * partition types. It keeps a storage metadata snapshot from the storage service. Most mutating
 * calls re-read that snapshot through RefreshMetadata, so that later lookups such as
 * FindVdsVolumeById can see the new layout. The AdvancedDisk property looks up the disk in the
 * current snapshot on each access and wraps it through the factory, so disk-level reads reflect
 * the latest refresh. Disposing releases the snapshot.
 */
using System;
using System.Linq;
using Microsoft.Storage.Vds;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    public interface IPartitionsHelper
    {
        IStorageMetadata StorageMetadata { get; }
        bool IsInitialized { get; }
        IVdsSoftwareProvider Provider { get; }
        Contracts.Storage.PartitionStyle PartitionStyle { get; }
        System.Collections.Generic.IEnumerable<IVdsPartition> Partitions { get; }
        IVdsMbrPartition ExtendedPartition { get; }
        System.Collections.Generic.IEnumerable<IVdsMbrPartition> LogicalPartitions { get; }
        void CreateSimpleVolume (ulong size, out IVdsPartition partition, out IVdsVolume volume);

        void DeleteExtendedPartition ();

        IVdsVolume FindVdsVolumeById (Guid volumeId);

        void CreatePrimaryPartition (ulong offset, ulong size, bool isBootable,
                                     Contracts.Win32Api.NativeTypes.PartitionType partitionType,
                                     out IVdsPartition correspondingPartition, out IVdsVolume volume);

        void CreateGptPartition (ulong offset, ulong size, Guid partitionType,
                                 Contracts.Win32Api.NativeTypes.GptAttributes gptAttributes);

        void ChangePartitionType (IVdsPartition partition, bool force, byte mbrType, Guid gptType);
    }

    public class PartitionsHelper : IPartitionsHelper, IDisposable
    {
        private static readonly Logging.ILogger _logger = Logging.LoggerFactory.Instance.GetCurrentClassLogger ();
        /// <summary>
        /// Used to find this disk in each metadata snapshot and passed to the provider when it
        /// creates a volume.
        /// </summary>
        private readonly Guid _diskId;

        private readonly Contracts.Storage.IStorageService _storageService;
        /// <summary>
        /// Created on the first RefreshMetadata call and refreshed in place after that. It stays
        /// null if GetMetadata fails or returns something that is not IStorageMetadataVds, and it
        /// is set back to null by Dispose(true).
        /// </summary>
        private IStorageMetadataVds _storageMetadata;
        private IAdvancedDiskFactory _advancedDiskFactory;

        public PartitionsHelper (Guid diskId, Contracts.Storage.IStorageService storageService,
                                 IAdvancedDiskFactory advancedDiskFactory)
        {
            _diskId = diskId;
            _storageService = storageService;
            _advancedDiskFactory = advancedDiskFactory;
            // Metadata is loaded at once so that Provider and AdvancedDisk have a snapshot to
            // read. A load failure is logged rather than thrown, so callers should check
            // IsInitialized.
            RefreshMetadata ();
        }

        /// <summary>
        ///     Destructor.
        /// </summary>
        ~PartitionsHelper ()
        {
            // The finalizer passes false, so the metadata snapshot is not disposed from the
            // finalizer thread.
            Dispose (false);
        }

        public IStorageMetadata StorageMetadata
        {
            get
            {
                // Each read refreshes first, so both GetVolume overloads query current data, at
                // the cost of a VDS round trip per call.
                RefreshMetadata ();
                return _storageMetadata;
            }
        }

        /// <summary>
        /// The null check short-circuits, so Provider is never evaluated while there is no
        /// snapshot; the property is also false when no provider is marked Basic.
        /// </summary>
        public bool IsInitialized { get { return _storageMetadata != null && Provider != null; } }

        public IVdsSoftwareProvider Provider
        {
            // Returns the first provider flagged Basic, or null if there is none.
            get { return _storageMetadata.Providers.Cast<VdsSoftwareProvider> ().FirstOrDefault (provider => provider.Basic); }
        }

        public Contracts.Storage.PartitionStyle PartitionStyle
        {
            get
            {
                // A plain numeric cast, so the values of the VDS PartitionStyle enum and the
                // contract enum must line up.
                return (Contracts.Storage.PartitionStyle) AdvancedDisk.Disk.PartitionStyle;
            }
        }

        public System.Collections.Generic.IEnumerable<IVdsPartition> Partitions
        {
            get
            {
                return AdvancedDisk.Disk.Partitions;
            }
        }

        public IVdsMbrPartition ExtendedPartition
        {
            get
            {
                if (PartitionStyle != Contracts.Storage.PartitionStyle.Mbr)
                    throw new InvalidOperationException ("Disk partition's style must be MBR");
                // Either extended type code counts. The result is null when the disk has no
                // extended partition, and SingleOrDefault throws if it has more than one.
                return Partitions.Cast<IVdsMbrPartition> ().SingleOrDefault (
                    x => x.MbrPartitionType == Contracts.Win32Api.NativeTypes.PartitionType.Extended ||
                    x.MbrPartitionType == Contracts.Win32Api.NativeTypes.PartitionType.ExtendedX13);
            }
        }

        public System.Collections.Generic.IEnumerable<IVdsMbrPartition> LogicalPartitions
        {
            get
            {
                if (AdvancedDisk.Disk.PartitionStyle != Microsoft.Storage.Vds.PartitionStyle.Mbr)
                    throw new InvalidOperationException ("Disk partition's style must be MBR");
                if (ExtendedPartition != null)
                {
                    return
                        Partitions.Cast<IVdsMbrPartition> ().Where (x => Contains (ExtendedPartition, x));
                }
                // A disk with no extended partition yields an empty sequence rather than null.
                return new System.Collections.Generic.List<IVdsMbrPartition> ();
            }
        }

        protected virtual IAdvancedDisk AdvancedDisk
        {
            get
            {
                // Resolved from the current snapshot on every access, so each call gets a fresh
                // wrapper over the latest disk data.
                var disk = _storageMetadata.FindAdvancedDisk (_diskId);
                if (disk == null)
                {
                    throw new InvalidOperationException ("can not find advanced disk");
                }
                return _advancedDiskFactory.Create (disk);
            }
        }

        public IVolumeMetadata GetVolume (Guid volumeId)
        {
            return
                StorageMetadata.Volumes.OfType<VolumeMetadataVds> ().Single (x => x.VdsVolume.Id == volumeId);
        }

        public IVolumeMetadata GetVolume (uint diskNumber, ulong offset)
        {
            // Matches a simple volume only on an exact starting offset and disk number.
            return
                StorageMetadata.Volumes.OfType<ISimpleVolumeMetadata> ().Single (
                    x => x.DiskExtent.StartingOffset == offset && x.DiskExtent.DiskNumber == diskNumber);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage ("Microsoft.Naming", "CA2204:Literals should be spelled correctly",
            MessageId = "VdsProvider", Justification = "class name")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage ("Microsoft.Naming", "CA2204:Literals should be spelled correctly",
            MessageId = "CreateNewVolume", Justification = "It's correct")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage ("Microsoft.Design", "CA1021:AvoidOutParameters",
            MessageId = "2#", Justification = "out is good")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage ("Microsoft.Design", "CA1021:AvoidOutParameters",
            MessageId = "1#", Justification = "out is good")]
        public void CreateSimpleVolume (ulong size, out IVdsPartition partition, out IVdsVolume volume)
        {
            Guid volumeId;
            try
            {
                _logger.Debug ("Trying to create a new simple volume on extended partition using VdsProvider.CreateNewVolume method. " +
                               "Requested volume size '{0}'",
                               size);

                // The provider picks where the volume goes; only the size and the disk are given.
                volumeId = Provider.CreateNewVolume (_diskId, size);
                // Needed before FindVdsVolumeById, because the old snapshot does not contain the
                // new volume.
                RefreshMetadata ();
            }
            catch (Exception ex)
            {
                // Any failure from the provider call is rethrown in the form built by VdsErrors.
                throw VdsErrors.CreateVdsException (ex);
            }

            volume = FindVdsVolumeById (volumeId);
            if (volume == null)
            {
                throw new InvalidOperationException (StorageLocalization.UnableToResolveVolumeIdToVolumeObject);
            }

            // spot corresponding partition that this volume was created on
            ulong partitionOffset = volume.Plexes.First ().Extents.First ().Offset;
            // The partition is matched to the volume through the offset of the first extent of its
            // first plex. For example, an extent at offset 1048576 matches only a partition whose
            // Offset is exactly 1048576.
            partition =
                Partitions.SingleOrDefault (
                    p => p.Offset == partitionOffset);

            if (partition == null)
            {
                throw new InvalidOperationException (string.Format (System.Globalization.CultureInfo.InvariantCulture,
                                                                    "Could not find a partition for volume '{0}' offset '{1}' on disk '{2}'",
                                                                    volume.Id,
                                                                    partitionOffset,
                                                                    AdvancedDisk.Disk.Name));
            }
        }

        public void DeleteExtendedPartition ()
        {
            // Each logical partition is deleted first, and then the extended partition that holds
            // them.
            foreach (var part in LogicalPartitions)
            {
                part.Delete (true, true);
            }
            // Needs an extended partition to exist; if there is none, ExtendedPartition is null
            // here.
            ExtendedPartition.Delete (true, true);
            RefreshMetadata ();
        }

        public IVdsVolume FindVdsVolumeById (Guid volumeId)
        {
            // Searches the volumes of every provider and pack, not only the basic provider. It
            // reads the snapshot without refreshing it and returns null when no volume matches.
            return _storageMetadata
                .Providers.SelectMany (x => x.Packs)
                .SelectMany (x => x.Volumes)
                .FirstOrDefault (vol => vol.Id == volumeId);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage ("Microsoft.Design", "CA1021:AvoidOutParameters",
            MessageId = "4#", Justification = "out is good")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage ("Microsoft.Design", "CA1021:AvoidOutParameters",
            MessageId = "5#", Justification = "out is good")]
        public void CreatePrimaryPartition (ulong offset, ulong size, bool isBootable,
                                            Contracts.Win32Api.NativeTypes.PartitionType partitionType,
                                            out IVdsPartition correspondingPartition, out IVdsVolume volume)
        {
            // The contract PartitionType value is narrowed to a byte for the MBR type code.
            Microsoft.Storage.Vds.Async op = AdvancedDisk.BeginCreatePartitionMbr (offset, size, 0, (byte) partitionType,
                                                                                   isBootable, null, null);

            // Blocks without a timeout until VDS finishes the operation.
            op.AsyncWaitHandle.WaitOne ();
            Guid volumeId;
            AdvancedDisk.EndCreatePartition (op, out correspondingPartition, out volumeId);
            // Refreshing before the lookup lets FindVdsVolumeById see the volume that was just
            // created.
            RefreshMetadata ();
            volume = FindVdsVolumeById (volumeId);
            if (volume == null)
            {
                throw new InvalidOperationException (StorageLocalization.UnableToResolveVolumeIdToVolumeObject);
            }
        }

        public void CreateGptPartition (ulong offset, ulong size, Guid partitionType,
                                        Contracts.Win32Api.NativeTypes.GptAttributes gptAttributes)
        {
            // The attribute flags are passed as a raw 64-bit mask.
            Microsoft.Storage.Vds.Async op = AdvancedDisk.BeginCreatePartitionGpt (offset,
                size, 0,
                (ulong) gptAttributes,
                partitionType,
                Guid.Empty, null, null);

            op.AsyncWaitHandle.WaitOne ();
            Guid volumeId;
            IVdsPartition correspondingPartition;
            // The partition and volume id are read and then dropped, and no metadata refresh
            // follows, so the snapshot shows the new partition only after a later refresh.
            AdvancedDisk.EndCreatePartition (op, out correspondingPartition, out volumeId);
        }

        public void ChangePartitionType (IVdsPartition partition, bool force, byte mbrType, Guid gptType)
        {
            // VDS is given the partition's offset, not the partition object.
            AdvancedDisk.ChangePartitionType (partition.Offset, force, mbrType, gptType);
            RefreshMetadata ();
        }

        /// <summary>
        ///     Dispose
        /// </summary>
        public void Dispose ()
        {
            Dispose (true);
            GC.SuppressFinalize (this);
        }

        /// <summary>
        /// Only the managed snapshot is released, and only when disposing is true. Because the
        /// field is then null, a later StorageMetadata read would load a new snapshot.
        /// </summary>
        protected virtual void Dispose (bool disposing)
        {
            if (disposing)
            {
                if (_storageMetadata != null)
                {
                    _storageMetadata.Dispose ();
                    _storageMetadata = null;
                }
            }
        }

        /// <summary>
        /// The first call fetches metadata and later calls refresh it in place, with the same four
        /// flags. Any exception is logged and swallowed, so the snapshot can stay null or stale.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage ("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "We want catch all metadata exceptions")]
        private void RefreshMetadata ()
        {
            try
            {
                if (_storageMetadata == null)
                {
                    _storageMetadata = _storageService.GetMetadata (false, true, true, false) as IStorageMetadataVds;
                }
                else
                {
                    _storageMetadata.Refresh (false, true, true, false);
                }
            }
            catch (Exception ex)
            {
                // we may hit errors while enumerating some remote file shares, which does not interfere us.
                // so we simply ignore those errors, and except them logging purpose.
                _logger.ErrorException (ex, "Unable to get metadata");
            }
        }

        /// <summary>
        /// Both bounds are strict. For an extended partition at offset 1000 with size 500, a
        /// partition at 1200 counts as logical, while 1000 (the extended partition itself) and 1500
        /// do not.
        /// </summary>
        private static bool Contains (IVdsPartition extended, IVdsPartition logical)
        {
            return logical.Offset > extended.Offset && logical.Offset < extended.Offset + extended.Size;
        }
    }
}
