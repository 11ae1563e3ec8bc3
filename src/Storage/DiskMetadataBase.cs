namespace Replay.Common.Implementation.Storage
{
   using System;
   using System.Collections.Generic;
   using System.Collections.ObjectModel;
   using System.Diagnostics.CodeAnalysis;
   using System.Linq;
   using Replay.Common.Contracts.Metadata.Storage;
   using Replay.Common.Contracts.Storage;
   using Replay.Common.Contracts.Storage.Win32Api;
   using Replay.Common.Contracts.Win32Api;
   using Replay.Common.Containers.Contracts.Collections;
   using Replay.Common.Containers.Implementation.Collections;
   using Replay.Common.Contracts.Win32Api.NativeTypes;
   using Replay.Logging;

   /// <summary>
   /// Base for per-disk metadata. Initialize must be called before GetVolumes, Volumes or
   /// MetadataSectors are used; until then they are null.
   /// </summary>
   public abstract class DiskMetadataBase<TVolumeMetadata> : IDiskMetadata
      where TVolumeMetadata : VolumeMetadataBase
   {
      #region Constants

      /// <summary>
      /// Maximum possible cluster size - 1 megabyte. Usually the real cluster size is 128KB or 256KB. This value is 1 MB to be on the safe side.
      /// </summary>
      [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes", Justification = "This is designed to be used via the non-generic derived class")]
      public const ulong ExpectedExtendedBootRecordSize = 0x100000;

      /// <summary>
      /// Expected metadata size at the end of basic disk - 1 MB. See: http://technet.microsoft.com/en-us/library/cc756545(v=WS.10).aspx.
      /// </summary>
      [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes", Justification = "This is designed to be used via the non-generic derived class")]
      public const ulong EndDiskPossibleMetadataSize = 0x100000;

      /// <summary>
      /// Partition is considered as containing extended MBR, iff it's less less than <see cref="ExpectedExtendedBootRecordSize"/> bytes and is smaller that this value.
      /// 1 cluster is reserved for MBR, and the rest for the extended MBR.
      /// For detailed internal structure see: http://technet.microsoft.com/en-us/library/cc756545(v=WS.10).aspx.
      /// </summary>
      [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes", Justification = "This is designed to be used via the non-generic derived class")]
      public const uint MetadataSizeInTracks = 1; // Count of tracks.

      #endregion

      #region Static Fields

      /// <summary>
      /// Static on a generic type, so each closed TVolumeMetadata type has its own logger field.
      /// </summary>
      private static ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

      #endregion

      #region Instance Fields

      private readonly IDiskInfo _diskInfo;

      private readonly IStorageMetadata _storageMetadata;

      private IBitmap _metaDataSectors;

      private List<IVolumeMetadata> _volumes;

      #endregion

      #region Constructors

      [SuppressMessage("Microsoft.Maintainability", "CA1500:VariableNamesShouldNotMatchFieldNames", MessageId = "storageMetadata", Justification = "It's a non-generic parameter in a generic class, no harm")]
      [SuppressMessage("Microsoft.Maintainability", "CA1500:VariableNamesShouldNotMatchFieldNames", MessageId = "diskInfo", Justification = "It's a non-generic parameter in a generic class, no harm")]
      protected DiskMetadataBase(IDiskInfo diskInfo, IStorageMetadata storageMetadata)
      {
         _diskInfo = diskInfo;
         _storageMetadata = storageMetadata;
      }

      #endregion

      #region Overridden Properties

      public virtual IDiskInfo DiskInfo
      {
         get
         {
            return _diskInfo;
         }
      }

      public virtual string Name
      {
         get
         {
            return _diskInfo.Name;
         }
      }

      public virtual uint Number
      {
         get
         {
            return _diskInfo.Number;
         }
      }

      public virtual bool IsDynamic
      {
         get
         {
            return _diskInfo.IsDynamic;
         }
      }

      /// <inheritdoc />
      public bool IsReadOnly
      {
         get
         {
            return _diskInfo.IsReadOnly;
         }
      }

      public bool IsOnline
      {
         get
         {
            return _diskInfo.IsOnline;
         }
      }

      public virtual Guid Id
      {
         get
         {
            return _diskInfo.Id;
         }
      }

      public uint Signature
      {
         get
         {
            return _diskInfo.Signature;
         }
      }

      public virtual ulong Capacity
      {
         get
         {
            return _diskInfo.Capacity;
         }
      }
           
      public virtual ulong BytesPerSector
      {
         get
         {
            return _diskInfo.BytesPerSector;
         }
      }

      public uint SectorsPerTrack
      {
         get { return _diskInfo.DiskGeometryInfo.SectorsPerTrack; }
      }

      public uint TracksPerCylinder
      {
         get { return _diskInfo.DiskGeometryInfo.TracksPerCylinder; }
      }

      public virtual IBitmap MetadataSectors
      {
         get { return _metaDataSectors; }
      }

      public virtual PartitionStyle PartitionStyle
      {
         get { return _diskInfo.PartitionStyle; }
      }

      public virtual StorageBusType BusType
      {
         get
         {
            return _diskInfo.BusType;
         }
      }

      public virtual MediaType MediaType
      {
         get
         {
            return _diskInfo.MediaType;
         }
      }

      public IEnumerable<PartitionInfo> Partitions
      {
         get
         {
            return _diskInfo.DiskLayoutInfo.Partitions;
         }
      }

      /// <inheritdoc />
      public virtual IEnumerable<IDiskArea> DiskAreas
      {
         get
         {
            yield break;
         }
      }

      /// <summary>
      /// Maps the starting sector of each region that holds extended boot records to its length in
      /// sectors. A new dictionary is built on every read.
      /// </summary>
      public virtual Dictionary<ulong, ulong> ExtendedPartitionMetadata
      {
         get
         {
            var sectorsWithMetadata = new Dictionary<ulong, ulong>();

            var mbrPartitions =
               from mbrPartitionInfo in _diskInfo.DiskLayoutInfo.Partitions.OfType<PartitionInfoMbr>()
               where mbrPartitionInfo.PartitionType == PartitionType.Extended || mbrPartitionInfo.PartitionType == PartitionType.InvalidExtended
               select mbrPartitionInfo;

            foreach (var partitionInfo in mbrPartitions)
            {
               var sectorOffset = partitionInfo.StartingOffset / _diskInfo.BytesPerSector;
               if (!sectorsWithMetadata.ContainsKey(sectorOffset))
               {
                  // One sector more than 1 MiB is reserved at the extended partition's start; with
                  // 512-byte sectors (0x100000 + 512) / 512 = 2049 sectors.
                  sectorsWithMetadata.Add(sectorOffset, (ExpectedExtendedBootRecordSize + _diskInfo.BytesPerSector) /
                      _diskInfo.BytesPerSector);
               }

               // Only volumes lying wholly on this one disk are considered; spanned volumes are
               // skipped.
               foreach (var volume in _storageMetadata.Volumes.OfType<TVolumeMetadata>())
               {
                  if (volume.Disks.Count != 1
                      || volume.Disks.Single().Number != _diskInfo.Number)
                  {
                     continue;
                  }

                  var volumeDiskExtents = volume.DiskExtents;
                  foreach (var extent in volumeDiskExtents.DiskExtents)
                  {
                     // Skips extents that do not lie entirely inside this extended partition.
                     if (extent.StartingOffset < partitionInfo.StartingOffset)
                     {
                        continue;
                     }

                     if (extent.StartingOffset + extent.ExtentLength > partitionInfo.StartingOffset + partitionInfo.PartitionLength)
                     {
                        continue;
                     }

                     // By definition, when an extended partition is created an EBR is created with it.
                     // So, if there was a volume on an extended partition - there is an EBR for this volume.
                     // Also, volume can't be smaller than EBR size.
                     if (ExpectedExtendedBootRecordSize >= extent.StartingOffset)
                     {
                        // Needed because the subtraction below is unsigned and would wrap for an
                        // extent starting within the first 1 MiB.
                        continue;
                     }

                     // The 1 MiB just before each logical volume is counted as its EBR area; an
                     // extent at 0x200000 with 512-byte sectors marks sectors 2048 to 4095.
                     sectorOffset = (extent.StartingOffset - ExpectedExtendedBootRecordSize) /
                                    _diskInfo.BytesPerSector;

                     // When two regions share a starting sector, the first length added is kept.
                     if (!sectorsWithMetadata.ContainsKey(sectorOffset))
                     {
                        sectorsWithMetadata.Add(
                           sectorOffset,
                           ExpectedExtendedBootRecordSize / _diskInfo.BytesPerSector);
                     }
                  }
               }
            }

            return sectorsWithMetadata;
         }
      }

      #endregion

      #region Properties

      [SuppressMessage(
         "Microsoft.Naming",
         "CA1721:PropertyNamesShouldNotMatchGetMethods",
         Justification = "This is protected property for derived classes only.")]
      protected ICollection<IVolumeMetadata> Volumes
      {
         get { return _volumes; }
      }

      protected IStorageMetadata StorageMetadata
      {
         get { return _storageMetadata; }
      }

      #endregion

      #region Overridden Methods

      public virtual ICollection<IVolumeMetadata> GetVolumes()
      {
         return this._volumes.AsReadOnly();
      }

      public virtual void Initialize()
      {
         BuildVolumesList();
         BuildMetadataSectors();
      }

      [SuppressMessage(
         "Microsoft.Reliability",
         "CA2000:Dispose objects before losing scope",
         Justification = "That would be stupid; why dispose the bitmap I'm about to return?")]
      protected virtual void BuildMetadataSectors()
      {
         _logger.Trace("Building metadata sectors for disk '{0}'", _diskInfo.Name);

         // Rounds up so a partial last sector still gets a bit; for example a capacity of 1000
         // bytes with 512-byte sectors gives 2 bits.
         var count = System.Math.Ceiling((double)_diskInfo.Capacity / _diskInfo.BytesPerSector);
         _metaDataSectors = new SparseBitmap((ulong)count);

         // LVM, RAID and unknown styles throw InvalidOperationException, so Initialize fails for
         // such disks.
         if (_diskInfo.PartitionStyle == PartitionStyle.Mbr)
         {
            AddMetadataSectorsForMbr(_metaDataSectors);
         }
         else if (_diskInfo.PartitionStyle == PartitionStyle.Gpt)
         {
            AddMetadataSectorsForGpt(_metaDataSectors);
         }
         else if (_diskInfo.PartitionStyle == PartitionStyle.Lvm)
         {
            AddMetadataSectorsForLvm(_metaDataSectors);
         }
         else if (_diskInfo.PartitionStyle == PartitionStyle.Raid)
         {
            AddMetadataSectorsForRaid(_metaDataSectors);
         }
         else
         {
            AddMetadataSectorsForUnknown(_metaDataSectors);
         }

         // For dynamic disks, the "MetadataSectors" will assume that all metdata sectors of all disks are known.
         // Bitmap will be empty for such cluster.
         // Logic to udpate the MBR will set the metadata sectors for disk from the "DynamicDiskPartitionMetadata"
         if (_diskInfo.IsDynamic)
         {
            // Runs after the style-specific step, so the last 1 MiB is marked for dynamic disks as
            // well as for basic ones.
            AddMetadataSectorsForDynamic(_metaDataSectors);
         }
      }

      protected virtual void AddMetadataSectorsForMbr(IBitmap bitmap)
      {
         // Despite the variable name, this is SectorsPerTrack: the whole first track
         // (MetadataSizeInTracks is 1) is marked, starting at sector 0.
         var tracksPerCylinder = _diskInfo.DiskGeometryInfo.SectorsPerTrack;

         // Note: previously bitmaps were cluster-oriented.
         // Currently they are sector-oriented, so we need to convert the calcualted values.
         ulong offset = 0;
         ulong amount = tracksPerCylinder;

         // Every range is bounds-checked and silently skipped if it would run past the bitmap.
         if (offset + amount <= bitmap.Count)
         {
            bitmap.SetRange(offset, amount, true);
         }

         _logger.Trace("Added MBR metadata. Offset 0x{0:x} length 0x{1:x}", offset, amount);

         // Extended boot records
         // This actually most likely metadata "sectors" - even though EBR's in general can be bigger than single sector.
         // The number of these EBR's will be less than 30, it's considered fast enough to use this approach.
         foreach (var extendedPartitionMetadata in ExtendedPartitionMetadata)
         {
            if (extendedPartitionMetadata.Key + extendedPartitionMetadata.Value <= bitmap.Count)
            {
               bitmap.SetRange(extendedPartitionMetadata.Key, extendedPartitionMetadata.Value, true);

               _logger.Trace(
                  "Added extended boot record metadata. Sector offset 0x{0:x}, sector length 0x{1:x}",
                  extendedPartitionMetadata.Key,
                  extendedPartitionMetadata.Value);
            }
         }

         // Metadata sector at the end of disk
         if (_diskInfo.Capacity < EndDiskPossibleMetadataSize)
         {
            _logger.Trace(
               "Skip building metadata sector at the end of disk {0}, because the disk capacity {1} is less than possible sector size",
               _diskInfo.Name,
               _diskInfo.Capacity);
         }
         else
         {
            offset = (_diskInfo.Capacity - EndDiskPossibleMetadataSize) / _diskInfo.BytesPerSector;
            amount = EndDiskPossibleMetadataSize / _diskInfo.BytesPerSector;

            if (offset + amount <= bitmap.Count)
            {
               bitmap.SetRange(offset, amount, true);
            }
         }
      }

      protected virtual void AddMetadataSectorsForGpt(IBitmap bitmap)
      {
         // The cast is not checked; this runs only when PartitionStyle is Gpt.
         var gptDiskLayoutInfo = _diskInfo.DiskLayoutInfo as DiskLayoutInfoGpt;

         /***
            The MBR is always the first sector
            The GPT partition table starts in the second sector and ends after the first 16384 bytes.
            The first partition always starts on the first 64 KiB boundary following the GPT partition table 

            docs :
            https://superuser.com/questions/249607/is-boot-attribute-available-on-gpt-partition-like-in-mbr
            http://en.wikipedia.org/wiki/GUID_Partition_Table // better documentation
         ***/
         // There might be MBR partition in GPT disk, let's check it
         ulong offset = 0;

         // gptDiskLayoutInfo.StartingUsableOffset is expected to be 0x8800 in most cases , 0x8800 / 0x200 = 0x44
         // GPT header is at offset 0x1600 in most cases , 0x1600 / 0x200 = 0xb
         // The last 16384 bytes on (128 * 128) is the secondary GPT header and 128 entries of 128 bytes

         ulong amount = gptDiskLayoutInfo.StartingUsableOffset / _diskInfo.BytesPerSector;
         if (offset + amount <= bitmap.Count)
         {
            bitmap.SetRange(offset, amount, true);
         }

         // Bytes after the usable area hold the backup GPT; they are marked so that the range ends
         // at the last whole sector.
         amount = (_diskInfo.Capacity
                   - (gptDiskLayoutInfo.StartingUsableOffset + gptDiskLayoutInfo.UsableLength)) /
                  _diskInfo.BytesPerSector;

         // Mark the footer (secondary GPT header)
         offset = (_diskInfo.Capacity / _diskInfo.BytesPerSector) - amount;

         if (offset + amount <= bitmap.Count)
         {
            bitmap.SetRange(offset, amount, true);
         }

         // GPT is similar to MBR in its usage of primary and extended partitions.
         var metaDataPartitions = new Collection<PartitionInfoGpt>();
         bool hasDataPartitions = false;

         // System, reserved and LDM partitions are marked whole; basic data and Linux data
         // partitions only record that data exists, and other types are ignored.
         foreach (var gptPartitionInfo in gptDiskLayoutInfo.Partitions.OfType<PartitionInfoGpt>())
         {
            // PartitionMsftReserved and PartitionLdmMetadata are the only acceptable GPT data partition types. Depends on Windows version, 
            // both or some of them might present on the disk.
            if ((gptPartitionInfo.PartitionType == GptPartitionType.PartitionLdmMetadata)
                || (gptPartitionInfo.PartitionType == GptPartitionType.PartitionMsftReserved)
                || (gptPartitionInfo.PartitionType == GptPartitionType.PartitionSystem))
            {
               metaDataPartitions.Add(gptPartitionInfo);
            }
            else if ((gptPartitionInfo.PartitionType == GptPartitionType.PartitionBasicData)
                     || (gptPartitionInfo.PartitionType == GptPartitionType.PartitionLinuxFileSystemData))
            {
               hasDataPartitions = true;
            }
         }

         foreach (var gptPartitionInfo in metaDataPartitions)
         {
            offset = gptPartitionInfo.StartingOffset / _diskInfo.BytesPerSector;
            amount = gptPartitionInfo.PartitionLength / _diskInfo.BytesPerSector;

            // Either partition is "Reserved", which is marked as MetaData partition, or other "data partitions" are absent.
            // But there should be at least one partition in the disk. Otherwise we skip this steps. It's not critical at all.
            if (((offset + amount) > _metaDataSectors.Count) && !hasDataPartitions)
            {
               _logger.Trace(
                  "We cannot use this metadata sector, because sector size or offset is bigger than disk capacity.\n" +
                  "Sector offset {0}, sector length {1}, partition type {2}.\n" +
                  "Disk '{3}' doesn't have data partitions, so it isn't critical",
                  offset,
                  amount,
                  gptPartitionInfo.PartitionType,
                  _diskInfo.Name);
               continue;
            }

            if ((offset + amount) <= bitmap.Count)
            {
               bitmap.SetRange(offset, amount, true);
            }
         }
      }

      protected virtual void AddMetadataSectorsForDynamic(IBitmap bitmap)
      {
         // Metadata sector at the end of disk
         if (_diskInfo.Capacity < EndDiskPossibleMetadataSize)
         {
            _logger.Trace(
               "Skip building metadata sector for dynamic disk {0}, because the disk capacity {1} is less than possible sector size",
               _diskInfo.Name,
               _diskInfo.Capacity);
         }
         else
         {
            ulong offset = (_diskInfo.Capacity - EndDiskPossibleMetadataSize) / _diskInfo.BytesPerSector;
            ulong amount = EndDiskPossibleMetadataSize / _diskInfo.BytesPerSector;

            if (offset + amount <= bitmap.Count)
            {
               bitmap.SetRange(offset, amount, true);

               _logger.Trace(
                  "Added LDM metadata for dynamic disk. Offset {0}, length {1}",
                  offset,
                  amount);
            }
         }
      }

      protected virtual void BuildVolumesList()
      {
         _volumes = new List<IVolumeMetadata>();

         // A volume is listed once even if several of its extents lie on this disk.
         foreach (IVolumeMetadata volume in _storageMetadata.Volumes)
         {
            foreach (var disk in volume.Disks)
            {
               if (disk.Number != Number)
               {
                  continue;
               }

               _volumes.Add(volume);
               break;
            }
         }
      }

      protected virtual void AddMetadataSectorsForLvm(IBitmap metadataSectors)
      {
         throw new InvalidOperationException(StorageLocalization.CouldNotGetMetadataInformationForDiskWithLvmPartitionStyle);
      }

      protected virtual void AddMetadataSectorsForRaid(IBitmap metadataSectors)
      {
         throw new InvalidOperationException(
            StorageLocalization.CouldNotGetMetadataInformationForDiskWithRaidPartitionStyle);
      }

      protected virtual void AddMetadataSectorsForUnknown(IBitmap metadataSectors)
      {
         throw new InvalidOperationException(
            StorageLocalization.CouldNotGetMetadataInformationForDiskWithUnknownPartitionStyle);
      }

      #endregion
   }
}
