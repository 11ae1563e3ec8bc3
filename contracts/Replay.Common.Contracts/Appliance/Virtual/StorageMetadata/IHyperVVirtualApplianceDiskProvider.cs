/*
 * Sorts an appliance machine's disks into the requested storage locations and into orphaned
 * attached disks.
 */
namespace Replay.Common.Contracts.Appliance.Virtual.StorageMetadata
{
    public interface IHyperVVirtualApplianceDiskProvider
    {
        VirtualApplianceDisksInformationSummary GetVirtualApplianceDisksSummary(VirtualApplianceDisksInStorageLocationsRequest request);
    }
}
