/*
 * Recovery volume on an MBR disk whose file system is not probed but supplied by the caller when
 * the object is created; the partition type is a fixed constant.
 */
namespace Replay.Common.Implementation.Storage
{
   using Replay.Common.Contracts.Storage;
   using Replay.Common.Contracts.Storage.Win32Api;
   using Replay.Common.Contracts.Win32Api;
   using Replay.Common.Contracts.Win32Api.NativeTypes;

   public class RecoveryVolumeMetadataMbr : RecoveryVolumeMetadataBase
   {
      #region Instance Fields

      private readonly FileSystemType _fileSystem = FileSystemType.Undefined;

      #endregion

      #region Constructors

      public RecoveryVolumeMetadataMbr(
         PartitionInfo partitionInfo,
         IDiskMetadata diskMetadata,
         string deviceName,
         IDiskExtent diskExtent,
         IWin32 win32,
         uint volumeIndex,
         FileSystemType fileSystem)
         : base(partitionInfo, diskMetadata, deviceName, diskExtent, win32, volumeIndex)
      {
         // Overwrites the Undefined initializer, so the field always holds the constructor
         // argument and the initial value is never observed.
         _fileSystem = fileSystem;
      }

      #endregion

      #region Overridden Properties

      public override PartitionType PartitionType
      {
         get { return PartitionType.GptRecoveryPartition; }
      }

      public override FileSystemType FileSystem
      {
         get
         {
            // Returns the value captured at construction; it does not change if the partition is
            // later reformatted.
            return _fileSystem;
         }
      }

      #endregion
   }
}
