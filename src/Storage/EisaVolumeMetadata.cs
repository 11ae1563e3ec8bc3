/*
 * Describes a volume that sits on an MBR partition shown as an EISA partition, built on
 * SimpleVolumeMetadataBase. The partition type comes straight from the MBR entry, and the file
 * system is derived from that type once, on first request, through a lazy value. Such volumes are
 * always reported as unsuitable for VSS and never as system volumes, and they get a name built
 * from the volume index and disk number.
 */
namespace Replay.Common.Implementation.Storage
{
   using System;
   using System.Diagnostics.CodeAnalysis;
   using System.Globalization;
   using Replay.Common.Contracts.Storage;
   using Replay.Common.Contracts.Storage.Win32Api;
   using Replay.Common.Contracts.Win32Api;
   using Replay.Common.Contracts.Win32Api.NativeTypes;

   [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Eisa", Justification = "That`s correct")]
   public class EisaVolumeMetadata : SimpleVolumeMetadataBase, ISimpleVolumeMetadata
   {
      #region Constants

      /// <summary>
      /// Filled with the volume index and disk number, so index 2 on disk 0 gives "EISA Partition 2
      /// on disk 0".
      /// </summary>
      private const string EisaPartitionNameFormat = "EISA Partition {0} on disk {1}";

      #endregion

      #region Instance Fields

      private readonly Lazy<FileSystemType> _fileSystemType;

      #endregion

      #region Constructors

      public EisaVolumeMetadata(
         PartitionInfoMbr partitionInfo,
         IDiskMetadata diskMetadata,
         string deviceName,
         IDiskExtent diskExtent,
         IWin32 win32,
         uint volumeIndex)
         : base(partitionInfo, diskMetadata, deviceName, diskExtent, win32, volumeIndex)
      {
         // Deferred so the partition-type switch runs only when FileSystem is first read; later
         // reads return the cached result.
         _fileSystemType = new Lazy<FileSystemType>(() => GetPartitionFileSystemType());
      }

      #endregion

      #region Overridden Properties

      public override PartitionType PartitionType
      {
         get
         {
            // The cast relies on the constructor having been given a PartitionInfoMbr.
            return ((PartitionInfoMbr)PartitionInfo).PartitionType;
         }
      }

      public override FileSystemType FileSystem
      {
         get
         {
            return _fileSystemType.Value;
         }
      }

      public override bool IsNotSuitableForVss
      {
         get
         {
            return true;
         }
      }

      protected override string PartitionHumanReadableName
      {
         get
         {
            return string.Format(
                CultureInfo.InvariantCulture,
                EisaPartitionNameFormat,
                VolumeIndex,
                DiskExtent.DiskNumber);
         }
      }

      #endregion

      #region Overridden Methods

      protected override bool IsSystemVolume()
      {
         return false;
      }

      #endregion

      #region Private Methods

      private FileSystemType GetPartitionFileSystemType()
      {
         // Only FAT types are recognised: Fat32 maps to FAT32, Huge maps to FAT16, and any type
         // not listed falls to Undefined.
         switch (PartitionType)
         {
            case PartitionType.Fat16:
            case PartitionType.Huge:
            case PartitionType.DellUtilityFat16:
               return FileSystemType.FAT16;

            case PartitionType.Fat32:
            case PartitionType.DellUtilityFat32:
               return FileSystemType.FAT32;

            default:
               return FileSystemType.Undefined;
         }
      }

      #endregion
   }
}
