using System;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata
{
    /// <summary>
    /// Cached summaries of the appliance's RAID controllers, their volumes and the Windows disks.
    /// </summary>
    public interface IApplianceMetadataService
    {
        /// <summary>
        /// Called with the old and the new summary of each drive slot whose status changed.
        /// </summary>
        Action<DriveSlotSummary, DriveSlotSummary> DriveSlotStateChangedCallback { get; set; }

        RaidControllerSummary GetControllerSummary(string controllerId);

        StorageVolumeSummaryCollection GetStorageVolumeSummary(string controllerId);

        RaidControllerSummaryCollection GetAllControllersSummary();

        StorageVolumeSummaryCollection GetAllStorageVolumesSummary();

        MsftDiskSummaryCollection GetMsftDisksSummary();

        void ForceApplianceStorageMetadataUpdate();

        void ForceControllersAndStorageVolumesUpdate();

        void ForceMsftDisksUpdate();
    }
}
