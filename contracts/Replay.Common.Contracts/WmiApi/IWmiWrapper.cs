/*
 * Repeats the IWmiEnvironment queries with the same signatures, except that the seven Find device
 * lookups are absent and AddShadowStorage has no default for maxSpace. On top of these it adds
 * share, service, process, folder, file and account operations, plus the host name, credentials
 * and DomainInfo of the session.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management;
using System.Runtime.Versioning;
using System.Threading;
using Replay.Common.Contracts.AD;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Storage.Quota;
using Replay.Common.Contracts.Metadata.Storage.StorageSpaces;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Contracts.WmiApi.Environment.BcdStorageMetadata;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Contracts.WmiApi.Share;

namespace Replay.Common.Contracts.WmiApi
{
    /// <summary>
    /// One host's WMI facade: environment, shares, services, processes and user accounts over
    /// one session.
    /// </summary>
    public interface IWmiWrapper
    {
        /// <summary>
        /// HostName, UserName and Password are those of this wrapper's session; several methods
        /// take their own credentials instead.
        /// </summary>
        string HostName { get; }

        string UserName { get; }

        string Password { get; }

        DomainInfo DomainInfo { get; }

        OSVersionInfoWmi GetOSInfo();

        ulong GetAmountOfRam();

        uint GetAmountOfProcessorCores();

        IEnumerable<string> GetDiskDriveIds();

        bool ValidateConnect();

        /// <summary>
        /// Unlike IWmi.ExecuteQuery, this overload has no logException flag, while CountObjects and
        /// IsAnyObject keep theirs with a default of true.
        /// </summary>
        IEnumerable<ManagementObject> ExecuteQuery(string query);

        int CountObjects(string query, bool logException = true);

        bool IsAnyObject(string query, bool logException = true);

        /// <summary>
        /// Takes its own userName, password and domain, separate from the session's UserName and
        /// Password.
        /// </summary>
        bool IsUserAdmin(string userName, string password, string domain);

        string GetValue(string environmentName);

        void Shutdown(ShutdownOption shutdownOption);

        bool IsOptionalFeatureEnabled(string featureName);

        bool IsRoleInstalled(uint roleId);

        bool IsDiskExists(string diskName);

        ulong GetDiskFreeSpace(string diskName);

        LogicalDiskInfo GetLogicalDiskInfo(string diskName);

        IEnumerable<MinimalVolumeInfoWindows> GetVolumeInfos();

        IEnumerable<string> GetDeduplicatedVolumes();

        IEnumerable<DeduplicationJobInfo> GetCurrentDeduplicationJobs();

        /// <summary>
        /// shareDescription defaults to an empty string and shareAllowedGroup to null; DeleteShare
        /// and TerminateSessions take the share name.
        /// </summary>
        void CreateShare(string localPath, string shareName, string shareDescription = "", string shareAllowedGroup = null);

        IEnumerable<ShareFolder> EnumShares();

        void DeleteShare(string shareName);

        IEnumerable<ShareConnection> EnumSharesConnections();

        bool IsServiceExist(string serviceName);

        ServiceInfo GetServiceInfo(string serviceName);

        IEnumerable<ServiceInfo> GetServiceInfos(IEnumerable<string> serviceNames);

        /// <summary>
        /// The dataToNotLog overload takes strings of the command line that are not to be logged;
        /// currentDirectory defaults to null.
        /// </summary>
        uint CreateProcess(string commandLine, string currentDirectory = null);

        uint CreateProcess(string commandLine, string[] dataToNotLog, string currentDirectory = null);

        void TerminateProcess(uint processId);

        ProcessInfo GetProcessInfo(uint processId);

        ProcessInfo GetProcessInfo(string processName);

        /// <summary>
        /// Maps an executable path to a uint, the same type as the processId parameters of
        /// TerminateProcess and GetProcessInfo.
        /// </summary>
        uint GetProcessForPath(string processExePath);

        IEnumerable<ProcessInfo> GetProcessInfos(IEnumerable<string> processNames);

        /// <summary>
        /// Both return a uint code; RemoveFolder's withShares defaults to false, while withFiles
        /// must always be given.
        /// </summary>
        uint CreateFolder(string path, string folderName);

        uint RemoveFolder(string path, string folderName, bool withFiles, bool withShares = false);

        ulong CopyFile(string sourcePath, string targetPath);

        /// <summary>
        /// Takes a CancellationToken so the wait can be cancelled; the bool result tells the
        /// outcome.
        /// </summary>
        bool WaitProcess(uint processId, CancellationToken cancellationToken);

        /// <summary>
        /// Takes its own host and credentials rather than the session's, and returns a string.
        /// </summary>
        string CopyFileToTempLocation(string filePath, string shareName, string hostName, string userName, string password);

        /// <summary>
        /// Returns an int, where CreateProcess returns a uint; startFolder defaults to null, and
        /// the dataToNotLog overload matches CreateProcess's.
        /// </summary>
        int CreateProcessAndWaitForExit(string commandLine, CancellationToken cancellationToken, string startFolder = null);

        int CreateProcessAndWaitForExit(string commandLine, string[] dataToNotLog, CancellationToken cancellationToken, string startFolder = null);

        /// <summary>
        /// withRetries defaults to false for delete, start, stop and restart, but CreateService
        /// needs it passed.
        /// </summary>
        void DeleteService(string serviceName, bool withRetries = false);

        void StartService(string serviceName, bool withRetries = false);

        void StopService(string serviceName, bool withRetries = false);

        void RestartService(string serviceName, bool withRetries = false);

        void CreateService(string serviceName, string displayName, string pathName, bool withRetries);

        bool IsProductExist(string productId);

        VirtualMachineType GetVirtualMachineType();

        ProductInfo GetProductInfoFromMsi(string productId);

        IEnumerable<ProductInfo> GetProductInfoFromMsi(IEnumerable<string> productIds);

        ProductInfo GetProductInfoByName(string productName);

        ProductInfo GetProductInfoFromRegistry(string productId);

        bool IsGroupExist(string groupName);

        /// <summary>
        /// findFirst defaults to true, as in IWmiEnvironment.
        /// </summary>
        IEnumerable<ProductInfo> GetProductInfoListFromRegistry(IEnumerable<string> productIds, bool findFirst = true);

        Collection<DeviceInformationDictionary> RetrieveSystemInformation();

        IEnumerable<SystemDriverInfo> GetInstalledDrivers();

        bool IsDriverInstalled(string name);

        IEnumerable<QuotaSetting> GetVolumesQuota();

        StoragePoolCollection GetStoragePoolCollection();

        StorageNodeCollection GetStorageNodeCollection();

        VirtualDiskCollection GetVirtualDiskCollection();

        void RetrieveStoragePoolNodeDependencies(StoragePoolCollection pools, StorageNodeCollection nodes);

        void RetrieveStoragePoolVirtualDiskDependencies(StoragePoolCollection pools, VirtualDiskCollection disks);

        /// <summary>
        /// Unlike IWmiEnvironment.AddShadowStorage, maxSpace has no default here, so callers must
        /// pass it, for example ulong.MaxValue.
        /// </summary>
        void AddShadowStorage(string diffVolume, string volume, ulong maxSpace);

        void DeleteShadowStorage(string diffVolume, string volume);

        IList<FrameworkName> GetInstalledNetFrameworks();

        IList<Version> GetInstalledPowerShellVersions();

        BcdMetadata GetBcdMetadata();

        ulong GetTotalPhysicalMemoryAvailableToUserInBytes();

        IEnumerable<StorageController> GetScsiStorageControllers();

        IEnumerable<StorageController> GetIdeStorageControllers();

        IEnumerable<string> GetPageFileNames();

        string GetStringRegistryValue(string path, string valueName);

        uint? GetIntRegistryValue(string path, string valueName);

        SharedFolderWmiInfo GetShareFolderInfo(string name);

        string GetBiosSerialNumber();

        /// <summary>
        /// Takes a share name, like DeleteShare.
        /// </summary>
        void TerminateSessions(string shareName);

        string GetDnsHostName();

        /// <summary>
        /// Sits apart from the other product lookups but matches IWmiEnvironment's registry lookup
        /// by name.
        /// </summary>
        ProductInfo GetProductInfoByNameFromRegistry(string productName);
    }
}
