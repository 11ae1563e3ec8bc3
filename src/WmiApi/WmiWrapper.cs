/*
 * Exposes one facade over WMI by forwarding each call to one of five injected objects: the
 * connection, shares, environment, services and user accounts. Connection details and raw queries
 * go to the connection object. Registry, disk, product, storage and machine queries go to the
 * environment object. Processes, services and folders go to the services object.
 * CopyFileToTempLocation is the one method with its own logic: it combines a share lookup or
 * creation, the services-side copy and removal of the share into a single operation that returns a
 * local path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;

using Replay.Common.Contracts.AD;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Storage.Quota;
using Replay.Common.Contracts.Metadata.Storage.StorageSpaces;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Contracts.WmiApi.Environment.BcdStorageMetadata;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Contracts.WmiApi.Share;
using Replay.Common.Contracts.WmiApi.UserAccounts;
using System.Runtime.Versioning;

namespace Replay.Common.Implementation.WmiApi
{
    /// <summary>
    /// High-level class for manipulate with WMI interface and its classes.
    /// </summary>
    public class WmiWrapper : IWmiWrapper
    {
        /// <summary>
        /// The WMI object instance.
        /// </summary>
        private readonly IWmi _wmi;

        /// <summary>
        /// The WMI share object instance.
        /// </summary>
        private readonly IWmiShare _wmiShare;

        /// <summary>
        /// The WMI environment object instance.
        /// </summary>
        private readonly IWmiEnvironment _wmiEnvironment;

        /// <summary>
        /// The WMI services instance.
        /// </summary>
        private readonly IWmiServices _wmiServices;

        /// <summary>
        /// The WMI user accounts instance.
        /// </summary>
        private readonly IWmiUserAccounts _wmiUserAccounts;

        /// <summary>
        /// Initializes a new instance of the <see cref="WmiWrapper"/> class.
        /// Constructor that initializes class data members through dependency injection by IoC.
        /// </summary>
        /// <param name="wmi">
        /// The WMI instance.
        /// </param>
        /// <param name="wmiShare">
        /// The WMI share instance.
        /// </param>
        /// <param name="wmiEnvironment">
        /// The WMI environment instance.
        /// </param>
        /// <param name="wmiServices">
        /// The WMI services instance.
        /// </param>
        /// <param name="wmiUserAccounts">
        /// The WMI user accounts instance.
        /// </param>
        public WmiWrapper(
            IWmi wmi,
            IWmiShare wmiShare,
            IWmiEnvironment wmiEnvironment,
            IWmiServices wmiServices,
            IWmiUserAccounts wmiUserAccounts)
        {
            // The fields are stored without null checks, so a missing dependency only fails when a
            // member routed to it is first called.
            _wmi = wmi;
            _wmiShare = wmiShare;
            _wmiEnvironment = wmiEnvironment;
            _wmiServices = wmiServices;
            _wmiUserAccounts = wmiUserAccounts;
        }
        #region Properties

        /// <summary>
        /// HostName, UserName and Password are read from the connection object on each access, so
        /// they always reflect what it currently holds.
        /// </summary>
        public string HostName
        {
            get
            {
                return _wmi.HostName;
            }
        }

        public string UserName
        {
            get
            {
                return _wmi.UserName;
            }
        }

        public string Password
        {
            get
            {
                return _wmi.Password;
            }
        }

        /// <summary>
        /// Domain information is the only property served by the user accounts object rather than
        /// the connection.
        /// </summary>
        public DomainInfo DomainInfo
        {
            get
            {
                return _wmiUserAccounts.DomainInfo;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// The OS, memory, processor and disk drive queries below all go to the environment object
        /// unchanged.
        /// </summary>
        public OSVersionInfoWmi GetOSInfo()
        {
            return _wmiEnvironment.GetOSInfo();
        }

        public ulong GetAmountOfRam()
        {
            return _wmiEnvironment.GetAmountOfRam();
        }

        public uint GetAmountOfProcessorCores()
        {
            return _wmiEnvironment.GetAmountOfProcessorCores();
        }

        public IEnumerable<string> GetDiskDriveIds()
        {
            return _wmiEnvironment.GetDiskDriveIds();
        }
        /// <summary>
        /// Validates the connect.
        /// </summary>
        /// <returns>true if success; false if failure</returns>
        public bool ValidateConnect()
        {
            // Each call asks the connection object to connect again, and its boolean result is
            // returned as is.
            return _wmi.Connect();
        }

        /// <summary>
        /// Executes the query.
        /// </summary>
        /// <param name="query">The query.</param>
        public virtual IEnumerable<ManagementObject> ExecuteQuery(string query)
        {
            // Virtual, so a subclass can change how raw queries reach WMI; no other member of this
            // class calls it.
            return _wmi.ExecuteQuery(query);
        }

        /// <summary>
        /// CountObjects and IsAnyObject pass the logException flag through, so the caller decides
        /// whether a failed query is logged.
        /// </summary>
        public int CountObjects(string query, bool logException = true)
        {
            return _wmi.CountObjects(query, logException);
        }

        public bool IsAnyObject(string query, bool logException = true)
        {
            return _wmi.IsAnyObject(query, logException);
        }

        public bool IsUserAdmin(string userName, string password, string domain)
        {
            // The credentials and domain are checked by the user accounts object, not by the
            // connection this wrapper was built with.
            var result = _wmiUserAccounts.IsUserAdmin(userName, password, domain);
            return result;
        }

        /// <summary>
        /// Reads a named environment value on the target machine; CopyFileToTempLocation uses it
        /// with "TEMP" to find the folder for a new share.
        /// </summary>
        public string GetValue(string environmentName)
        {
            return _wmiEnvironment.GetValue(environmentName);
        }

        /// <summary>
        /// The shutdown request goes to the environment object together with the given option.
        /// </summary>
        public void Shutdown(ShutdownOption shutdownOption)
        {
            _wmiEnvironment.Shutdown(shutdownOption);
        }

        public bool IsOptionalFeatureEnabled(string featureName)
        {
            return _wmiEnvironment.IsOptionalFeatureEnabled(featureName);
        }

        public bool IsRoleInstalled(uint roleId)
        {
            return _wmiEnvironment.IsRoleInstalled(roleId);
        }

        public bool IsDiskExists(string diskName)
        {
            return _wmiEnvironment.IsDiskExists(diskName);
        }

        public ulong GetDiskFreeSpace(string diskName)
        {
            return _wmiEnvironment.GetDiskFreeSpace(diskName);
        }

        public LogicalDiskInfo GetLogicalDiskInfo(string diskName)
        {
            return _wmiEnvironment.GetLogicalDiskInfo(diskName);
        }

        public IEnumerable<MinimalVolumeInfoWindows> GetVolumeInfos()
        {
            return _wmiEnvironment.GetVolumeInfos();
        }

        public IEnumerable<string> GetDeduplicatedVolumes()
        {
            return _wmiEnvironment.GetDeduplicatedVolumes();
        }

        public IEnumerable<DeduplicationJobInfo> GetCurrentDeduplicationJobs()
        {
            return _wmiEnvironment.GetCurrentDeduplicationJobs();
        }

        /// <summary>
        /// shareAllowedGroup defaults to null and is passed on unchanged, so the shares object
        /// decides what a null group means.
        /// </summary>
        public void CreateShare(string localPath, string shareName, string shareDescription, string shareAllowedGroup = null)
        {
            _wmiShare.CreateShare(localPath, shareName, shareDescription, shareAllowedGroup);
        }

        public IEnumerable<ShareFolder> EnumShares()
        {
            return _wmiShare.EnumShares();
        }

        /// <summary>
        /// Removes a share by name; CopyFileToTempLocation calls it after every copy that returns a
        /// file name.
        /// </summary>
        public void DeleteShare(string shareName)
        {
            _wmiShare.DeleteShare(shareName);
        }

        public IEnumerable<ShareConnection> EnumSharesConnections()
        {
            return _wmiShare.EnumSharesConnections();
        }

        public bool IsServiceExist(string serviceName)
        {
            return _wmiServices.IsServiceExist(serviceName);
        }

        public ServiceInfo GetServiceInfo(string serviceName)
        {
            return _wmiServices.GetServiceInfo(serviceName);
        }

        public IEnumerable<ServiceInfo> GetServiceInfos(IEnumerable<string> serviceNames)
        {
            return _wmiServices.GetServiceInfos(serviceNames);
        }

        /// <summary>
        /// Process creation returns the uint given by the services object, which WaitProcess and
        /// TerminateProcess take as a process id.
        /// </summary>
        public uint CreateProcess(string commandLine, string currentDirectory = null)
        {
            return _wmiServices.CreateProcess(commandLine, currentDirectory);
        }

        /// <summary>
        /// This overload also passes dataToNotLog, a list of strings the services object receives
        /// together with the command line.
        /// </summary>
        public uint CreateProcess(string commandLine, string[] dataToNotLog, string currentDirectory = null)
        {
            return _wmiServices.CreateProcess(commandLine, dataToNotLog, currentDirectory);
        }

        public void TerminateProcess(uint processId)
        {
            _wmiServices.TerminateProcess(processId);
        }

        public ProcessInfo GetProcessInfo(uint processId)
        {
            return _wmiServices.GetProcessInfo(processId);
        }

        public ProcessInfo GetProcessInfo(string processName)
        {
            return _wmiServices.GetProcessInfo(processName);
        }

        public uint GetProcessForPath(string processExePath)
        {
            return _wmiServices.GetProcessForPath(processExePath);
        }

        public IEnumerable<ProcessInfo> GetProcessInfos(IEnumerable<string> processNames)
        {
            return _wmiServices.GetProcessInfos(processNames);
        }

        /// <summary>
        /// Folder creation and removal return a uint from the services object;
        /// CopyFileToTempLocation waits on a non-zero result as a process id.
        /// </summary>
        public uint CreateFolder(string path, string folderName)
        {
            return _wmiServices.CreateFolder(path, folderName);
        }

        public uint RemoveFolder(string path, string folderName, bool withFiles, bool withShares = false)
        {
            return _wmiServices.RemoveFolder(path, folderName, withFiles, withShares);
        }

        /// <summary>
        /// File copying goes to the environment object, unlike folder creation and removal, which
        /// go to the services object.
        /// </summary>
        public ulong CopyFile(string sourcePath, string targetPath)
        {
            return _wmiEnvironment.CopyFile(sourcePath, targetPath);
        }

        /// <summary>
        /// Blocks until the services object reports the process finished or the token is cancelled,
        /// returning its boolean result.
        /// </summary>
        public bool WaitProcess(uint processId, CancellationToken cancellationToken)
        {
            return _wmiServices.WaitProcess(processId, cancellationToken);
        }

        /// <summary>
        /// The copy file to temp location.
        /// </summary>
        /// <param name="filePath">
        /// The file path.
        /// </param>
        /// <param name="shareName">
        /// The share name.
        /// </param>
        /// <param name="hostName">
        /// The host name.
        /// </param>
        /// <param name="userName">
        /// The user name.
        /// </param>
        /// <param name="password">
        /// The password.
        /// </param>
        /// <exception cref="WmiException">
        /// The wmi exception.
        /// </exception>
        /// <returns>
        /// The System.String.
        /// </returns>
        public string CopyFileToTempLocation(string filePath, string shareName, string hostName, string userName, string password)
        {
            // path stays null until the copy has succeeded; the catch block relies on this to tell
            // a failed copy from a failed share deletion.
            string path = null;
            string localPathForShare = null;
            try
            {
                // Share names are compared with string.Equals, which is ordinal and
                // case-sensitive, so "Temp" does not match an existing "temp".
                var existingShare =
                    EnumShares().FirstOrDefault(folder => folder.Name.Equals(shareName));

                // Without a matching share, one is made in the remote TEMP folder; with one, the
                // existing share's path is used as the local base.
                if (existingShare == null)
                {
                    // share doesn't exist - create share on temp disk
                    string tempPath = GetValue("TEMP");
                    // A null, empty or whitespace TEMP value stops the method before any folder or
                    // share is created.
                    if (String.IsNullOrWhiteSpace(tempPath))
                        throw new WmiException("Cannot get temp path environment variable.");

                    // The folder is named after the share, so the share name must also be a valid
                    // folder name.
                    var folderPath = CreateFolder(tempPath, shareName);
                    if (folderPath != 0)
                    {
                        // A non-zero result is waited on with CancellationToken.None, so the share
                        // is created only after that process ends; zero skips the wait.
                        WaitProcess(folderPath, CancellationToken.None);
                    }

                    // For example, a TEMP of C:\Windows\Temp and the share name "rtmp" give
                    // C:\Windows\Temp\rtmp as the shared folder.
                    localPathForShare = Path.Combine(tempPath, shareName);
                    // The new share gets an empty description and no allowed group, so the shares
                    // object applies its default access.
                    CreateShare(localPathForShare, shareName, String.Empty);
                }
                else
                {
                    // The existing share's own local path is used, even if it lies outside the
                    // TEMP folder.
                    localPathForShare = existingShare.Path; // use existing share
                }

                // The services object copies the file through the share and returns a file name,
                // which is joined to the share's local path to give a path on the target machine.
                path = Path.Combine(localPathForShare, _wmiServices.CopyFileToTempLocation(filePath, shareName, hostName, userName, password));
                // The share is deleted in both branches, including one that existed before this
                // call.
                DeleteShare(shareName);

                return path;
            }
            catch (Exception)
            {
                // A non-null path means the copy succeeded and only the share deletion failed, so
                // the copied file's path is still returned.
                if (path != null)
                {

                    return path; }

                // Any failure before the copy completes is rethrown unchanged, with its original
                // stack trace kept.
                throw;
            }
        }

        /// <summary>
        /// Represents process start with its synchronization. In other words it allow application to wait process complete
        /// and then application will have able to get process result code.
        /// </summary>
        /// <param name="commandLine">
        /// Specified process command line.
        /// </param>
        /// <param name="startFolder">
        /// Process execution folder.
        /// </param>
        /// <returns>
        /// The process result code.
        /// </returns>
        public int CreateProcessAndWaitForExit(string commandLine, CancellationToken cancellationToken, string startFolder = null)
        {
            // Returns the process result code as an int from the services object, which does the
            // waiting under the given token.
            return _wmiServices.CreateProcessAndWaitForExit(commandLine, cancellationToken, startFolder);
        }

        public int CreateProcessAndWaitForExit(string commandLine, string[] dataToNotLog, CancellationToken cancellationToken, string startFolder = null)
        {
            // Same as the overload above, but dataToNotLog is also passed on to the services
            // object.
            return _wmiServices.CreateProcessAndWaitForExit(commandLine, dataToNotLog, cancellationToken, startFolder);
        }

        /// <summary>
        /// For delete, start, stop and restart, withRetries defaults to false; CreateService has no
        /// default, so every caller must choose.
        /// </summary>
        public void DeleteService(string serviceName, bool withRetries = false)
        {
            _wmiServices.DeleteService(serviceName, withRetries);
        }

        public void StartService(string serviceName, bool withRetries = false)
        {
            _wmiServices.StartService(serviceName, withRetries);
        }

        public void StopService(string serviceName, bool withRetries = false)
        {
            _wmiServices.StopService(serviceName, withRetries);
        }

        public void RestartService(string serviceName, bool withRetries = false)
        {
            _wmiServices.RestartService(serviceName, withRetries);
        }

        public void CreateService(string serviceName, string displayName, string pathName, bool withRetries)
        {
            _wmiServices.CreateService(serviceName, displayName, pathName, withRetries);
        }

        public bool IsProductExist(string productId)
        {
            return _wmiEnvironment.IsProductExist(productId);
        }

        public VirtualMachineType GetVirtualMachineType()
        {
            return _wmiEnvironment.GetVirtualMachineType();
        }

        /// <summary>
        /// The single-id and multiple-id overloads both read product data through MSI, as the name
        /// says, while the methods below read the registry.
        /// </summary>
        public ProductInfo GetProductInfoFromMsi(string productId)
        {
            return _wmiEnvironment.GetProductInfoFromMsi(productId);
        }

        public IEnumerable<ProductInfo> GetProductInfoFromMsi(IEnumerable<string> productIds)
        {
            return _wmiEnvironment.GetProductInfoFromMsi(productIds);
        }

        public ProductInfo GetProductInfoByName(string productName)
        {
            return _wmiEnvironment.GetProductInfoByName(productName);
        }

        public ProductInfo GetProductInfoFromRegistry(string productId)
        {
            return _wmiEnvironment.GetProductInfoFromRegistry(productId);
        }

        public bool IsGroupExist(string groupName)
        {
            return _wmiEnvironment.IsGroupExist(groupName);
        }

        /// <summary>
        /// findFirst defaults to true and goes to the environment object, which decides how it
        /// affects matching across the given ids.
        /// </summary>
        public IEnumerable<ProductInfo> GetProductInfoListFromRegistry(IEnumerable<string> productIds, bool findFirst = true)
        {
            return _wmiEnvironment.GetProductInfoListFromRegistry(productIds, findFirst);
        }

        public Collection<DeviceInformationDictionary> RetrieveSystemInformation()
        {
            return _wmiEnvironment.RetrieveSystemInformation();
        }

        public IEnumerable<SystemDriverInfo> GetInstalledDrivers()
        {
            return _wmiEnvironment.GetInstalledDrivers();
        }

        public bool IsDriverInstalled(string name)
        {
            return _wmiEnvironment.IsDriverInstalled(name);
        }

        public IEnumerable<QuotaSetting> GetVolumesQuota()
        {
            return _wmiEnvironment.GetVolumesQuota();
        }

        /// <summary>
        /// The pool, node and virtual disk collections are fetched separately and then passed to
        /// the two dependency methods below.
        /// </summary>
        public StoragePoolCollection GetStoragePoolCollection()
        {
            return _wmiEnvironment.GetStoragePoolCollection();
        }

        public StorageNodeCollection GetStorageNodeCollection()
        {
            return _wmiEnvironment.GetStorageNodeCollection();
        }

        public VirtualDiskCollection GetVirtualDiskCollection()
        {
            return _wmiEnvironment.GetVirtualDiskCollection();
        }

        /// <summary>
        /// Takes collections obtained from the getters above and returns nothing, so the caller
        /// gets no new object back.
        /// </summary>
        public void RetrieveStoragePoolNodeDependencies(StoragePoolCollection pools, StorageNodeCollection nodes)
        {
            _wmiEnvironment.RetrieveStoragePoolNodeDependencies(pools, nodes);
        }

        public void RetrieveStoragePoolVirtualDiskDependencies(StoragePoolCollection pools, VirtualDiskCollection disks)
        {
            _wmiEnvironment.RetrieveStoragePoolVirtualDiskDependencies(pools, disks);
        }
        #region Shadow Storage

        /// <summary>
        /// Represents addition shadow copies storage for specified volume.
        /// </summary>
        /// <param name="diffVolume">
        /// Volume for storing all changes.
        /// </param>
        /// <param name="volume">
        /// The specified volume.
        /// </param>
        /// <param name="maxSpace">
        /// The maximum change space.
        /// </param>
        public void AddShadowStorage(string diffVolume, string volume, ulong maxSpace)
        {
            // Both the change volume and the target volume are passed on as given, with maxSpace
            // in the unit the environment object expects.
            _wmiEnvironment.AddShadowStorage(diffVolume, volume, maxSpace);
        }

        /// <summary>
        /// Represents deleting shadow storage for specified volume. 
        /// </summary>
        /// <param name="diffVolume">
        /// Volume for storing all changes.
        /// </param>
        /// <param name="volume">
        /// The specified volume or WMI result.
        /// </param>
        public void DeleteShadowStorage(string diffVolume, string volume)
        {
            _wmiEnvironment.DeleteShadowStorage(diffVolume, volume);
        }
        #endregion Shadow Storage

        /// <summary>
        /// The .NET Framework and PowerShell version lists are returned as IList, so callers can
        /// index them directly.
        /// </summary>
        public IList<FrameworkName> GetInstalledNetFrameworks()
        {
            return _wmiEnvironment.GetInstalledNetFrameworks();
        }

        public IList<Version> GetInstalledPowerShellVersions()
        {
            return _wmiEnvironment.GetInstalledPowerShellVersions();
        }

        public BcdMetadata GetBcdMetadata()
        {
            return _wmiEnvironment.GetBcdMetadata();
        }

        public ulong GetTotalPhysicalMemoryAvailableToUserInBytes()
        {
            return _wmiEnvironment.GetTotalPhysicalMemoryAvailableToUserInBytes();
        }

        public IEnumerable<StorageController> GetScsiStorageControllers()
        {
            return _wmiEnvironment.GetScsiStorageControllers();
        }

        public IEnumerable<StorageController> GetIdeStorageControllers()
        {
            return _wmiEnvironment.GetIdeStorageControllers();
        }

        public IEnumerable<string> GetPageFileNames()
        {
            return _wmiEnvironment.GetPageFileNames();
        }

        /// <summary>
        /// String values come back as string and integer values as a nullable uint; a null result
        /// is whatever the environment object returns.
        /// </summary>
        public string GetStringRegistryValue(string path, string valueName)
        {
            return _wmiEnvironment.GetStringRegistryValue(path, valueName);
        }

        public uint? GetIntRegistryValue(string path, string valueName)
        {
            return _wmiEnvironment.GetIntRegistryValue(path, valueName);
        }

        /// <summary>
        /// Share details by name come from the environment object, while listing, creating and
        /// deleting shares go to the shares object.
        /// </summary>
        public SharedFolderWmiInfo GetShareFolderInfo(string name)
        {
            return _wmiEnvironment.GetShareFolderInfo(name);
        }

        public string GetBiosSerialNumber()
        {
            return _wmiEnvironment.GetBiosSerialNumber();
        }

        /// <summary>
        /// Ending sessions on a share goes to the shares object, the same object that lists the
        /// connections.
        /// </summary>
        public void TerminateSessions(string shareName)
        {
            _wmiShare.TerminateSessions(shareName);
        }

        public string GetDnsHostName()
        {
            return _wmiEnvironment.GetDnsHostName();
        }

        /// <summary>
        /// Looks up a product by name in the registry, unlike GetProductInfoByName, which does not
        /// say which source it reads.
        /// </summary>
        public ProductInfo GetProductInfoByNameFromRegistry(string productName)
        {
            return _wmiEnvironment.GetProductInfoByNameFromRegistry(productName);
        }
        #endregion
    }
}
