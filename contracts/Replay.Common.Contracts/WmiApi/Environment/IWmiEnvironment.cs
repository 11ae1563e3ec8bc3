/*
 * Besides reads, a few members change the machine: Shutdown, AddShadowStorage, DeleteShadowStorage
 * and CopyFile. The Storage Spaces members have an order: RetrieveStoragePoolNodeDependencies and
 * RetrieveStoragePoolVirtualDiskDependencies take collections from the Get...Collection methods,
 * so those collections are read first. Product lookups come from two sources, the MSI database and
 * the uninstall registry keys, and go by id, by name or for several ids at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Storage.Quota;
using Replay.Common.Contracts.Metadata.Storage.StorageSpaces;
using Replay.Common.Contracts.WmiApi.Environment.BcdStorageMetadata;

namespace Replay.Common.Contracts.WmiApi.Environment
{
    /// <summary>
    /// Machine inventory read over WMI: operating system, memory, disks and volumes, products,
    /// drivers, Storage Spaces, BCD metadata and registry values.
    /// </summary>
    public interface IWmiEnvironment
    {
        OSVersionInfoWmi GetOSInfo();

        /// <summary>
        /// Two separate memory readings: total RAM here, and the amount available to the user from
        /// GetTotalPhysicalMemoryAvailableToUserInBytes.
        /// </summary>
        ulong GetAmountOfRam();

        uint GetAmountOfProcessorCores();

        IEnumerable<string> GetDiskDriveIds();

        string GetValue(string environmentName);

        void Shutdown(ShutdownOption shutdownOption);

        bool IsDiskExists(string diskName);

        ulong GetDiskFreeSpace(string diskName);

        /// <summary>
        /// Each MinimalVolumeInfoWindows carries FileSystem as an enum, while the LogicalDiskInfo
        /// from GetLogicalDiskInfo keeps it as a string.
        /// </summary>
        IEnumerable<MinimalVolumeInfoWindows> GetVolumeInfos();

        LogicalDiskInfo GetLogicalDiskInfo(string diskName);

        /// <summary>
        /// Returns volume strings, while GetCurrentDeduplicationJobs gives one DeduplicationJobInfo
        /// per job row.
        /// </summary>
        IEnumerable<string> GetDeduplicatedVolumes();

        IEnumerable<DeduplicationJobInfo> GetCurrentDeduplicationJobs();

        bool IsGroupExist(string groupName);

        bool IsOptionalFeatureEnabled(string featureName);

        bool IsRoleInstalled(uint roleId);

        bool IsProductExist(string productId);

        VirtualMachineType GetVirtualMachineType();

        ProductInfo GetProductInfoFromMsi(string productId);

        ProductInfo GetProductInfoFromRegistry(string productId);

        ProductInfo GetProductInfoByNameFromRegistry(string productName);

        IEnumerable<ProductInfo> GetProductInfoListFromRegistry(IEnumerable<string> productIds, bool findFirst = true);

        IEnumerable<ProductInfo> GetProductInfoFromMsi(IEnumerable<string> productIds);

        ProductInfo GetProductInfoByName(string productName);

        /// <summary>
        /// Entries can be groups whose Children hold the devices of one kind.
        /// </summary>
        Collection<DeviceInformationDictionary> RetrieveSystemInformation();

        IEnumerable<SystemDriverInfo> GetInstalledDrivers();

        bool IsDriverInstalled(string name);

        /// <summary>
        /// Each Find method returns one dictionary, which can be a group holding several devices as
        /// Children.
        /// </summary>
        DeviceInformationDictionary FindScsiController();

        DeviceInformationDictionary FindNetworkAdapter();

        DeviceInformationDictionary FindDisplayController();

        DeviceInformationDictionary FindCDRomDrive();

        DeviceInformationDictionary FindDrives();

        DeviceInformationDictionary FindDisks();

        DeviceInformationDictionary FindIdeController();

        IEnumerable<QuotaSetting> GetVolumesQuota();

        StoragePoolCollection GetStoragePoolCollection();

        StorageNodeCollection GetStorageNodeCollection();

        VirtualDiskCollection GetVirtualDiskCollection();

        void RetrieveStoragePoolNodeDependencies(StoragePoolCollection pools, StorageNodeCollection nodes);

        void RetrieveStoragePoolVirtualDiskDependencies(StoragePoolCollection pools, VirtualDiskCollection disks);

        /// <summary>
        /// diffVolume is where shadow copies of volume are stored; maxSpace defaults to
        /// ulong.MaxValue, the largest value the parameter can hold.
        /// </summary>
        void AddShadowStorage(string diffVolume, string volume, ulong maxSpace = ulong.MaxValue);

        void DeleteShadowStorage(string diffVolume, string volume);

        BcdMetadata GetBcdMetadata();

        /// <summary>
        /// Framework versions come back as FrameworkName, and PowerShell versions as Version.
        /// </summary>
        IList<FrameworkName> GetInstalledNetFrameworks();

        IList<Version> GetInstalledPowerShellVersions();

        ulong GetTotalPhysicalMemoryAvailableToUserInBytes();

        IEnumerable<StorageController> GetScsiStorageControllers();

        IEnumerable<StorageController> GetIdeStorageControllers();

        IEnumerable<string> GetPageFileNames();

        string GetStringRegistryValue(string path, string valueName);

        /// <summary>
        /// The uint? return leaves room for an absent value, as null does for
        /// GetStringRegistryValue.
        /// </summary>
        uint? GetIntRegistryValue(string path, string valueName);

        ulong CopyFile(string sourcePath, string targetPath);

        SharedFolderWmiInfo GetShareFolderInfo(string name);

        string GetBiosSerialNumber();

        string GetDnsHostName();
    }
}
