/*
 * Recovery volume on a GPT disk whose partition type and file system are fixed constants,
 * GptRecoveryPartition and NTFS, whatever the passed partition information holds.
 */
namespace Replay.Common.Implementation.Storage
{
   using Replay.Common.Contracts.Storage;
   using Replay.Common.Contracts.Storage.Win32Api;
   using Replay.Common.Contracts.Win32Api;
   using Replay.Common.Contracts.Win32Api.NativeTypes;

   public class RecoveryVolumeMetadataGpt : RecoveryVolumeMetadataBase
   {
      #region Constructors

      public RecoveryVolumeMetadataGpt(
         PartitionInfo partitionInfo,
         IDiskMetadata diskMetadata,
         string deviceName,
         IDiskExtent diskExtent,
         IWin32 win32,
         uint volumeIndex)
         : base(partitionInfo, diskMetadata, deviceName, diskExtent, win32, volumeIndex)
      {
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
            // NTFS is returned without reading the partition or volume, so a recovery partition
            // formatted otherwise would still report NTFS.
            return FileSystemType.NTFS;
         }
      }

      #endregion
   }
}
