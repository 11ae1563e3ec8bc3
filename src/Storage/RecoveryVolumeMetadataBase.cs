/*
 * Gives recovery partitions a common display name and passes every constructor argument unchanged
 * to SimpleVolumeMetadataBase. The partition type and file system are left to the GPT and MBR
 * subclasses.
 */
namespace Replay.Common.Implementation.Storage
{
   using System.Globalization;
   using Replay.Common.Contracts.Storage;
   using Replay.Common.Contracts.Storage.Win32Api;
   using Replay.Common.Contracts.Win32Api;

   public abstract class RecoveryVolumeMetadataBase : SimpleVolumeMetadataBase
   {
      #region Constants

      private const string RecoveryPartitionNameFormat = "Recovery Partition {0} on disk {1}";

      #endregion

      #region Constructors

      protected RecoveryVolumeMetadataBase(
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

      protected override string PartitionHumanReadableName
      {
         get
         {
            // Volume index 1 on disk 3 yields "Recovery Partition 1 on disk 3"; invariant culture
            // keeps the numbers free of locale formatting.
            return string.Format(
                CultureInfo.InvariantCulture,
                RecoveryPartitionNameFormat,
                VolumeIndex,
                DiskExtent.DiskNumber);
         }
      }

      #endregion
   }
}
