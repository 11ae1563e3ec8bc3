/*
 * Fills caller-supplied metadata objects with facts about the local Windows host: OS version and
 * caption, disks and volumes from the storage service, memory, processors, IP addresses and
 * adapters, storage pools, and deduplication, single-instance storage and ReFS support. The full
 * and summary gathering methods first start a background deduplication-role check, then fill
 * disks, wait for that check, and only then fill volumes, because the per-volume deduplication
 * flags depend on its result. Costly lookups such as processors, BIOS type, OS caption, storage
 * controllers, ReFS support and the namespace-specific WMI wrappers sit in Lazy fields and are
 * computed once per instance. A second group of methods maps Exchange, SQL Server and Oracle file
 * paths to volumes and merges overlapping volume groups, so that volumes sharing one application's
 * data end up in the same group. The class also picks a default IPv4 address and detects the cloud
 * type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Threading.Tasks;
using Microsoft.Win32;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.DeviceDrivers;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Metadata.Sql.Base;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Storage.Area;
using Replay.Common.Contracts.Metadata.Storage.Deduplication;
using Replay.Common.Contracts.Metadata.Storage.Quota;
using Replay.Common.Contracts.Metadata.Storage.StorageSpaces;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.Product;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Metadata.Azure;
using Replay.Common.Implementation.Storage;
using Replay.Common.NativeWrapper.Metadata;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Certificates;
using Disk = Replay.Common.Contracts.Metadata.Storage.Disk;
using Volume = Replay.Common.Contracts.Metadata.Storage.Volume;

namespace Replay.Common.Implementation.Metadata
{
    /// <summary>
    /// Provides shared implementation to gather agent metadata.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
        Justification = "This is due to the Exchange and SQL Server grouping logic.  For now I think this is the best place for it")]
    public class CommonMetadataService : ICommonMetadataService
    {
        /// <summary>
        /// Static, so one logger is shared by every instance of the service.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Together with the mask below, this defines the IPv4 link-local range that
        /// IsLinkLocalAddress tests: any address whose first two bytes are 169.254 falls inside it.
        /// </summary>
        private static readonly System.Net.IPAddress _linkLocalRangeNetworkAddress = System.Net.IPAddress.Parse("169.254.0.0");
        private static readonly System.Net.IPAddress _linkLocalRangeSubnetMask = System.Net.IPAddress.Parse("255.255.0.0");

        /// <summary>
        /// Milliseconds (two minutes) that SetDeduplicationSupport waits for the deduplication task
        /// when the current call started it; other callers wait only 1 ms.
        /// </summary>
        private const int MetadataGatheringTimeout = 120000;

        // Server 2016 stuff
        private const string SisService = "Groveler";
        /// <summary>
        /// Folder name looked for under each volume's primary mount point; its presence sets
        /// IsSingleInstanceStorageEnabled on that volume.
        /// </summary>
        private const string SisFolder = @"SIS Common Store";

        /// <summary>
        /// Registry key read through WMI by GetSecureBootState; only an UEFISecureBootEnabled value
        /// of exactly 1 counts as enabled.
        /// </summary>
        private const string RegistrySecureBootState = @"SYSTEM\CurrentControlSet\Control\SecureBoot\State";
        /// <summary>
        /// IsWinPE only tests whether this key exists under HKLM; none of its values are read.
        /// </summary>
        private const string WinPERegistryKey = @"Software\Microsoft\Windows NT\CurrentVersion\WinPE";

        //https://docs.microsoft.com/ru-ru/windows/desktop/sysinfo/operating-system-version
        private const string CurrentVersionRegistryKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        /// <summary>
        /// Registry value under CurrentVersionRegistryKey that GetUpdateBuildRevision parses; the
        /// result only matters for the exact-build-17134 ReFS check.
        /// </summary>
        private const string UbrParamName = "UBR";
        /// <summary>
        /// WinPE bounds for the ReFS check: a WinPE build strictly between this value and
        /// WinPERefsSupport34 reports no support, while both bounds themselves report support.
        /// </summary>
        private const uint WinPERefsSupport33 = 16299u;     //WinPE, 10.0, version 1709 (10.0.16299.*)
        private const uint WinPERefsSupport34 = 19041u;     //WinPE, 10.0, version 20h1 (10.0.19041.*). https://www.catalog.update.microsoft.com/Search.aspx?q=ADK+Windows+10+Version+20h1
        /// <summary>
        /// Non-WinPE bounds: builds strictly between MinRefs34Support and
        /// MaxRefs34SupportForCheckUbr report no ReFS support, and a build exactly equal to
        /// MinRefs34Support is decided by comparing its revision with RefsSupportRevision.
        /// </summary>
        private const uint MinRefs34Support = 17134u;
        private const uint MaxRefs34SupportForCheckUbr = 17763u;
        /// <summary>
        /// On build 17134, a revision below this value reports no ReFS support for the product
        /// types tested in IsRefsMountSupportedOSVersion.
        /// </summary>
        private const uint RefsSupportRevision = 652u;
        /// <summary>
        /// Bit tested in wSuiteMask of the native version info, both for the logged edition text
        /// and for the workstation branch of the ReFS check.
        /// </summary>
        private const ushort VerSuiteEnterprise = 0x0002;
        /// <summary>
        /// Role id passed to IsRoleInstalled by GetDeduplicationSupport.
        /// </summary>
        private const uint DeduplicationRoleId = 436u;

        private readonly IWmiWrapperFactory _wmiWrapperFactory;
        /// <summary>
        /// Default-namespace wrapper, created eagerly in the constructor and used for most queries;
        /// the deduplication and storage namespaces get their own lazily created wrappers.
        /// </summary>
        private readonly IWmiWrapper _wmiWrapper;
        /// <summary>
        /// Created only on first use, so the deduplication namespace is opened only when a
        /// deduplication query actually runs.
        /// </summary>
        private readonly Lazy<IWmiWrapper> _deduplicationWmiWrapper;
        private readonly Lazy<IWmiWrapper> _storagePoolWmiWrapper;
        /// <summary>
        /// These Lazy values are evaluated once and cached for the lifetime of the instance, so
        /// later metadata calls report what the first evaluation found, not the current state of
        /// the machine.
        /// </summary>
        private readonly Lazy<IList<Processor>> _processors;
        private readonly Lazy<BiosType> _biosType;
        /// <summary>
        /// Holds the OS caption, virtual machine type and storage controllers, all built together
        /// by GetCommonMetadataWmi on first access.
        /// </summary>
        private readonly Lazy<CommonMetadataWmi> _commonMetadataWmi;
        private readonly Contracts.Win32Api.IWin32 _win32;
        private readonly ICertificateService _certificateService;
        private readonly IStorageService _storageService;
        /// <summary>
        /// ReFS support is decided once, from registry and version data, on first access.
        /// </summary>
        private readonly Lazy<bool> _isRefsSupported;
        /// <summary>
        /// Serialises the check-and-replace of _dedupSupportTask in StartGetDeduplicationSupport,
        /// so two concurrent callers cannot both start a task.
        /// </summary>
        private readonly object _dedupTaskLock = new object();
        private readonly Contracts.ApplicationId.IApplicationIdService _agentIdService;
        /// <summary>
        /// Most recent deduplication check; null until the first full or summary metadata call, and
        /// SetDeduplicationSupport relies on StartGetDeduplicationSupport having set it.
        /// </summary>
        private Task _dedupSupportTask;
        /// <summary>
        /// Written by the background task and read by SetDeduplicationSupport on another thread;
        /// volatile, so the reader sees the latest write. It stays false until a check completes
        /// with true.
        /// </summary>
        private volatile bool _lastDedupSupportResult;

        public CommonMetadataService(
            Contracts.Win32Api.IWin32 win32
            , IWmiWrapperFactory wmiWrapperFactory
            , ICertificateService certificateService, IStorageService storageService, Contracts.ApplicationId.IApplicationIdService agentIdService)
        {
            _win32 = win32;
            _wmiWrapperFactory = wmiWrapperFactory;
            _wmiWrapper = wmiWrapperFactory.Create();
            // The deduplication namespace wrapper is only built when
            // _deduplicationWmiWrapper.Value is first read, for example by GetVolumeInformation
            // when the OS supports deduplication.
            _deduplicationWmiWrapper = new Lazy<IWmiWrapper>(() => _wmiWrapperFactory.Create(null, null, null, @"\root\Microsoft\Windows\Deduplication", AuthenticationLevel.Default));
            _storagePoolWmiWrapper = new Lazy<IWmiWrapper>(() => _wmiWrapperFactory.Create(null, null, null, @"\root\Microsoft\Windows\Storage", AuthenticationLevel.Default));
            // IsRefsSupported reads the registry and the native version info; this runs on the
            // first read of _isRefsSupported.Value, not in the constructor.
            _isRefsSupported = new Lazy<bool>(() => IsRefsSupported());
            _certificateService = certificateService;
            _storageService = storageService;
            _agentIdService = agentIdService;
            _processors = new Lazy<IList<Processor>>(() => _win32.GetProcessors());
            _biosType = new Lazy<BiosType>(() => _win32.GetBiosType());
            // The method group is the factory, so the three WMI-backed values are gathered
            // together on first access.
            _commonMetadataWmi = new Lazy<CommonMetadataWmi>(GetCommonMetadataWmi);
        }

        /// <summary>
        /// Combines SCSI and IDE controllers into one collection; both queries pass isSafe true, so
        /// a WMI failure for one kind simply contributes no controllers of that kind.
        /// </summary>
        private IEnumerable<StorageController> GetStorageControllers()
        {
            var storageControllers = new StorageControllersCollection();
            storageControllers.AddRange(ExecuteWmi(() => _wmiWrapper.GetScsiStorageControllers(), true));
            storageControllers.AddRange(ExecuteWmi(() => _wmiWrapper.GetIdeStorageControllers(), true));
            return storageControllers;
        }

        /// <summary>
        /// Runs a WMI query. A WmiException is logged at trace level and then rethrown when isSafe
        /// is false, or replaced by an empty sequence when isSafe is true; exceptions of any other
        /// type pass through untouched.
        /// </summary>
        private static IEnumerable<T> ExecuteWmi<T>(Func<IEnumerable<T>> func, bool isSafe)
        {
            IEnumerable<T> resultSet;

            try
            {
                resultSet = func();
            }
            catch (WmiException ex)
            {
                _logger.TraceException(ex, ex.Message);

                if (!isSafe)
                    throw;

                resultSet = Enumerable.Empty<T>();
            }

            return resultSet;
        }

        /// <summary>
        /// Appends the host's current IP addresses to metaData.IPAddresses, creating the collection
        /// when it is null. An entry is skipped when one with the same address text and family is
        /// already present, so calling this on an already-filled collection keeps existing entries
        /// and adds only new ones.
        /// </summary>
        private static void GetIPAddresses(ICommonMetadata metaData)
        {
            if (metaData.IPAddresses == null)
            {
                metaData.IPAddresses = new IPAddressesCollection();
            }

            foreach (var entry in NetworkConfiguration.GetIpAddresses())
            {
                var newAddress = new IPAddress
                {
                    AddressFamily = entry.AddressFamily.ToString(),
                    Address = entry.ToString()
                };

                if (!metaData.IPAddresses.Any(x => x.Address == newAddress.Address && x.AddressFamily == newAddress.AddressFamily))
                {
                    metaData.IPAddresses.Add(newAddress);
                }
            }
        }

        /// <summary>
        /// Only the value "AMD64" maps to x64; any other value, including a missing variable,
        /// yields x86.
        /// </summary>
        private static ProcessorArchitecture GetOSArchitecture()
        {
            var processorArchitecture = ProcessorArchitecture.x86;

            var value = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            if (value == "AMD64")
            {
                processorArchitecture = ProcessorArchitecture.x64;
            }

            return processorArchitecture;
        }

        private static string GetOSPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        }

        /// <summary>
        /// Returns the service-pack text from the native version info only on the NT platform; on
        /// any other platform id it returns an empty string.
        /// </summary>
        private string GetCSDVersion()
        {
            var versionInfo = _win32.GetVersionEx();

            if (versionInfo.NativeVersionInfo.dwPlatformId != PlatformId.NT)
            {
                return string.Empty;
            }
            else
            {
                return versionInfo.NativeVersionInfo.szCSDVersion;
            }
        }

        /// <summary>
        /// Gets the core version number.
        /// </summary>
        /// <value>A version reflecting core functionality.</value>
        private static Version Version => ReleaseVersion.CurrentVersion;

        private static string HostName => Environment.MachineName;

        /// <summary>
        /// Read from the application id service on each access rather than cached.
        /// </summary>
        private Guid Id => _agentIdService.CoreId;

        /// <summary>
        /// Fills only version, host name and id; no WMI, registry or storage queries run.
        /// </summary>
        public void GetCommonBasicMetadata(ICommonBasicMetadata metadata)
        {
            metadata.Version = Version;
            metadata.HostName = HostName;
            metadata.Id = Id;
        }

        /// <summary>
        /// Full gathering. The order of steps matters: the deduplication check starts first so it
        /// overlaps other work, disks are filled before waiting on it, and volumes come after the
        /// wait because their deduplication flags need its result.
        /// </summary>
        public void GetCommonMetadata(ICommonMetadata metadata, bool includeNonSnapableVolumes = false)
        {
            // Returns false when an earlier check is still running; in that case this call waits
            // only 1 ms for it and may report the previous result.
            var shouldWaitForDeduplicationTask = StartGetDeduplicationSupport();

            // Both setup methods replace the collections with fresh empty ones, so filling the
            // same object twice does not duplicate disks, volumes, addresses, adapters,
            // processors, devices or drivers.
            SetupSummaryInitialValues(metadata);
            SetupInitialValues(metadata);

            metadata.ServerCertificateThumbprint = _certificateService.GetServerCertificateThumbprint();
            // The first access runs the WMI queries for caption, virtual machine type and storage
            // controllers; later calls on this instance reuse those values.
            var commonMetadataWmi = _commonMetadataWmi.Value;
            metadata.OSCaption = commonMetadataWmi.OSCaption;
            metadata.VirtualMachineType = commonMetadataWmi.VirtualMachineType;
            metadata.OSArchitecture = GetOSArchitecture();
            // The OS family set here is also read later by CreateVolume, to choose the volume
            // type, and by GetStoragePoolSupport, to decide whether pools are queried.
            metadata.OSVersion = _win32.GetVersionEx().OsFamily;
            metadata.SecureBoot = GetSecureBootState();
            metadata.OSPath = GetOSPath();
            metadata.HasSwapPartition = false;
            metadata.CSDVersion = GetCSDVersion();

            // The storage snapshot is disposed at the end of this block, so disks and volumes must
            // both be read inside it; only includeNonSnapableVolumes comes from the caller, the
            // other flags are fixed.
            using (var storageMetadata = _storageService.GetMetadata(false, includeNonSnapableVolumes, true, false))
            {
                GetDiskInformation(metadata, storageMetadata);
                // Must run before GetVolumeInformation, because it sets OSSupportsDeduplication,
                // which decides whether the deduplicated-volume query runs at all.
                SetDeduplicationSupport(metadata, shouldWaitForDeduplicationTask);
                GetVolumeInformation(metadata, storageMetadata);
            }

            GetPhysicalMemory(metadata);
            GetFQDN(metadata);
            GetProcessors(metadata);
            // The first access calls _win32.GetBiosType; later calls reuse that value.
            metadata.BiosType = _biosType.Value;
            GetIPAddresses(metadata);
            GetNICInformation(metadata);

            metadata.StorageControllers = _commonMetadataWmi.Value.StorageControllers;
            metadata.IsSingleInstanceStorageSupported = IsSingleInstanceStorageSupported();
            metadata.IsRefsSupported = _isRefsSupported.Value;
            // Runs after GetVolumeInformation because it marks the volumes already added whose
            // disks belong to Storage Spaces virtual disks.
            GetStoragePoolSupport(metadata);
        }

        /// <summary>
        /// Runs the synchronous method on a Task.Factory task and returns that task after
        /// IgnoreExceptions; the metadata object is written on the worker thread, so the caller
        /// should read it only after the task completes.
        /// </summary>
        public Task GetCommonMetadataAsync(ICommonMetadata metadata, bool includeNonSnapableVolumes = false)
        {
            return Task.Factory
                       .StartNew(() => GetCommonMetadata(metadata, includeNonSnapableVolumes))
                       .IgnoreExceptions();
        }

        /// <summary>
        /// Summary gathering: fewer fields than GetCommonMetadata, but the same ordering
        /// constraints around the deduplication check, disks, volumes and storage pools.
        /// </summary>
        public void GetCommonSummaryMetadata(ICommonSummaryMetadata metadata, bool includeNonSnapableVolumes = false)
        {
            var shouldWaitForDeduplicationTask = StartGetDeduplicationSupport();

            // Only the summary collections are reset here; collections that belong to
            // ICommonMetadata alone are left as they are.
            SetupSummaryInitialValues(metadata);

            metadata.OSArchitecture = GetOSArchitecture();
            metadata.OSVersion = _win32.GetVersionEx().OsFamily;
            metadata.OSPath = GetOSPath();

            using (var storageMetadata = _storageService.GetMetadata(false, includeNonSnapableVolumes, true, false))
            {
                GetDiskInformation(metadata, storageMetadata);
                SetDeduplicationSupport(metadata, shouldWaitForDeduplicationTask);
                GetVolumeInformation(metadata, storageMetadata);
            }

            GetPhysicalMemory(metadata);
            // Needs the volumes added above, because it flags those whose disks belong to virtual
            // disks.
            GetStoragePoolSupport(metadata);

            metadata.VirtualMachineType = _commonMetadataWmi.Value.VirtualMachineType;
            metadata.IsSingleInstanceStorageSupported = IsSingleInstanceStorageSupported();
            metadata.IsRefsSupported = _isRefsSupported.Value;
        }

        /// <summary>
        /// Same pattern as GetCommonMetadataAsync: the summary is filled on a Task.Factory task, so
        /// the caller should wait for the task before reading the object.
        /// </summary>
        public Task GetCommonSummaryMetadataAsync(ICommonSummaryMetadata metadata, bool includeNonSnapableVolumes = false)
        {
            return Task.Factory
                       .StartNew(() => GetCommonSummaryMetadata(metadata, includeNonSnapableVolumes))
                       .IgnoreExceptions();
        }

        /// <summary>
        /// Public static entry point that merges the host's current addresses into an existing
        /// collection without clearing it.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Pv",
            Justification = "This is corrent name")]
        public static void ResolveMetadataIPv4Addresses(ICommonMetadata metadata)
        {
            GetIPAddresses(metadata);
        }

        /// <summary>
        /// Builds one VolumeComponents per volume in metadata.Volumes, each describing which
        /// Exchange, SQL Server and Oracle objects live on that volume; a null Volumes collection
        /// yields an empty list.
        /// </summary>
        public IEnumerable<VolumeComponents> GetVolumeComponentsFromAgentMetadata(AgentMetadata metadata)
        {
            var volumeComponentsCollection = new List<VolumeComponents>();

            if (metadata.Volumes != null)
            {
                foreach (var volume in metadata.Volumes)
                {
                    volumeComponentsCollection.Add(GetComponentsForVolume(metadata, volume));
                }
            }

            return volumeComponentsCollection;
        }

        /// <summary>
        /// Same as above but over caller-supplied volumes, which need not be in metadata.Volumes;
        /// paths are still resolved against the mount points of metadata.Volumes.
        /// </summary>
        public IEnumerable<VolumeComponents> GetVolumeComponentsFromVolumes(AgentMetadata metadata, IEnumerable<Volume> volumes)
        {
            var volumeComponentsCollection = new List<VolumeComponents>();

            foreach (var volume in volumes)
            {
                volumeComponentsCollection.Add(GetComponentsForVolume(metadata, volume));
            }

            return volumeComponentsCollection;
        }

        /// <summary>
        /// Builds one group per legacy storage group (log, system and every mail store database)
        /// and one per mail store, then merges them. The same storage group can appear in the
        /// components of several volumes, so duplicate groups arise here and the merge folds them
        /// together.
        /// </summary>
        public VolumeGroupsCollection GetExchangeVolumeGroups(AgentMetadata metadata, IEnumerable<VolumeComponents> components)
        {
            var volumeGroupCollection = new VolumeGroupsCollection();

            foreach (var volumeComponents in components)
            {
                if (volumeComponents.ExchangeComponents != null)
                {
                    foreach (var storageGroup in volumeComponents.ExchangeComponents.LegacyStorageGroups)
                    {
                        var volumeGroup = new VolumeGroup();
                        // Each call uses the explicit volume name when one is set and otherwise
                        // resolves the path by the longest matching mount point; a path that
                        // resolves to no volume adds nothing.
                        AddVolumeToVolumeGroup(metadata, volumeGroup, storageGroup.LogFilePath, storageGroup.LogVolume);
                        AddVolumeToVolumeGroup(metadata, volumeGroup, storageGroup.SystemPath, storageGroup.SystemVolume);

                        foreach (var mailStore in storageGroup.MailStores)
                        {
                            AddVolumeToVolumeGroup(metadata, volumeGroup, mailStore.ExchangeDatabasePath, mailStore.ExchangeDatabaseVolume);
                        }

                        volumeGroupCollection.Add(volumeGroup);
                    }

                    foreach (var mailStore in volumeComponents.ExchangeComponents.MailStores)
                    {
                        var volumeGroup = new VolumeGroup();
                        AddVolumeToVolumeGroup(metadata, volumeGroup, mailStore.SystemPath, mailStore.SystemVolume);
                        AddVolumeToVolumeGroup(metadata, volumeGroup, mailStore.LogFilePath, mailStore.LogVolume);
                        AddVolumeToVolumeGroup(metadata, volumeGroup, mailStore.ExchangeDatabasePath, mailStore.ExchangeDatabaseVolume);

                        volumeGroupCollection.Add(volumeGroup);
                    }
                }
            }

            // Merging even a single collection joins groups that share a volume; for example, two
            // storage groups that both keep logs on volume L become one group.
            return MergeVolumeGroups(new[] { volumeGroupCollection });
        }

        /// <summary>
        /// One group per database, holding the volumes of its log files, of the data files in every
        /// file group, and of its full-text catalogs when that list is present.
        /// </summary>
        public VolumeGroupsCollection GetSqlServerVolumeGroups(AgentMetadata metadata, IEnumerable<VolumeComponents> components)
        {
            var volumeGroupCollection = new VolumeGroupsCollection();

            foreach (var volumeComponents in components.Where(e => e.SqlServerComponents != null))
            {
                foreach (var sqlServerInstanceComponent in volumeComponents.SqlServerComponents.Instances)
                {
                    foreach (var database in sqlServerInstanceComponent.Databases)
                    {
                        var volumeGroup = new VolumeGroup();

                        foreach (var logFile in database.LogFiles)
                        {
                            AddVolumeToVolumeGroup(metadata, volumeGroup, logFile.Path, logFile.PathVolume);
                        }

                        foreach (var fileGroup in database.FileGroups)
                        {
                            foreach (var dataFile in fileGroup.DataFiles)
                            {
                                AddVolumeToVolumeGroup(metadata, volumeGroup, dataFile.Path, dataFile.PathVolume);
                            }
                        }

                        // FullTextCatalogs may be null, while LogFiles and FileGroups are expected
                        // to be non-null here.
                        if (database.FullTextCatalogs != null)
                        {
                            foreach (var fullTextCatalog in database.FullTextCatalogs)
                            {
                                AddVolumeToVolumeGroup(metadata, volumeGroup, fullTextCatalog.Location, fullTextCatalog.LocationVolume);
                            }
                        }

                        volumeGroupCollection.Add(volumeGroup);
                    }
                }
            }

            return MergeVolumeGroups(new[] { volumeGroupCollection });
        }

        /// <summary>
        /// Oracle objects carry no volume names, so every volume is resolved from its path; each
        /// instance yields one group with its log, data and control files and its Oracle home.
        /// </summary>
        public VolumeGroupsCollection GetOracleVolumeGroups(AgentMetadata metadata, IEnumerable<VolumeComponents> components)
        {
            var volumeGroupCollection = new VolumeGroupsCollection();

            foreach (var volumeComponents in components.Where(e => e.OracleComponents != null))
            {
                foreach (var instance in volumeComponents.OracleComponents.Instances)
                {
                    var volumeGroup = new VolumeGroup();
                    // Database is dereferenced without a null check; instances placed in
                    // components by GetOracleServerComponentsForVolume always have a non-null
                    // database.
                    var database = instance.Database;

                    foreach (var logFile in database.LogFiles)
                    {
                        AddVolumeToVolumeGroup(metadata, volumeGroup, logFile.Path, null);
                    }

                    foreach (var dataFile in database.DataFiles)
                    {
                        AddVolumeToVolumeGroup(metadata, volumeGroup, dataFile.Path, null);
                    }

                    foreach (var controlFile in database.ControlFiles)
                    {
                        AddVolumeToVolumeGroup(metadata, volumeGroup, controlFile.Path, null);
                    }

                    AddVolumeToVolumeGroup(metadata, volumeGroup, instance.OracleHomePath, null);
                    volumeGroupCollection.Add(volumeGroup);
                }
            }

            return MergeVolumeGroups(new[] { volumeGroupCollection });
        }

        /// <summary>
        /// Seeds one single-volume group per volume, so every volume appears in the result even
        /// when no application uses it, then merges with the application groups. Example: volumes
        /// C, D and E with one SQL database spread over D and E give the groups {C} and {D, E}.
        /// </summary>
        public VolumeGroupsCollection GetAllVolumeGroups(AgentMetadata metadata, IEnumerable<VolumeComponents> components)
        {
            var volumeGroupCollection = new VolumeGroupsCollection();

            // metadata.Volumes must be non-null here, unlike in
            // GetVolumeComponentsFromAgentMetadata.
            foreach (var volume in metadata.Volumes)
            {
                // One volume group per volume; overlapping volume groups
                // will be merged together by MergeVolumeGroups function
                volumeGroupCollection.Add(
                    new VolumeGroup
                    {
                        Volumes =
                        {
                            volume
                        }
                    });
            }

            var volumeGroupsCollections = new[] {
                volumeGroupCollection,
                GetExchangeVolumeGroups(metadata, components),
                GetSqlServerVolumeGroups(metadata, components),
                GetOracleVolumeGroups(metadata, components)};

            return MergeVolumeGroups(volumeGroupsCollections);
        }

        /// <summary>
        /// Like GetAllVolumeGroups but seeded from the caller's volumes. With grouping disabled,
        /// the single-volume groups are returned as they are; with grouping enabled, application
        /// groups can pull in volumes from metadata.Volumes that were not in the given list.
        /// </summary>
        public VolumeGroupsCollection GetVolumeGroupsFromVolumes(AgentMetadata metadata, IEnumerable<Volume> volumes, IEnumerable<VolumeComponents> components, bool isVolumeGroupingEnabled = true)
        {
            var volumeGroupCollection = new VolumeGroupsCollection();

            volumeGroupCollection.AddRange(volumes.Select(volume => new VolumeGroup { Volumes = { volume } }));

            if (isVolumeGroupingEnabled)
            {
                var volumeGroupsCollections = new[] {
                    volumeGroupCollection,
                    GetExchangeVolumeGroups(metadata, components),
                    GetSqlServerVolumeGroups(metadata, components),
                    GetOracleVolumeGroups(metadata, components)};

                return MergeVolumeGroups(volumeGroupsCollections);
            }

            return volumeGroupCollection;
        }

        /// <summary>
        /// Computes connected components: volumes are the nodes, and every input group links all of
        /// its volumes. Each volume ends up in exactly one output group, and groups with no volumes
        /// disappear.
        /// </summary>
        public VolumeGroupsCollection MergeVolumeGroups(IEnumerable<VolumeGroupsCollection> volumeGroupsCollection)
        {
            var volumeNameComparer = new VolumeComparer();
            var result = new VolumeGroupsCollection();

            // Keys are compared with VolumeComparer, so distinct Volume objects that the comparer
            // treats as equal share one entry and one list of groups.
            var map = new Dictionary<Volume, List<VolumeGroup>>(volumeNameComparer);

            // Groups from all input collections are flattened together, so overlaps across
            // Exchange, SQL Server, Oracle and the per-volume seeds are all merged.
            foreach (var volumeGroup in volumeGroupsCollection.SelectMany(x => x))
            {
                foreach (var volume in volumeGroup.Volumes)
                {
                    if (!map.ContainsKey(volume))
                    {
                        map[volume] = new List<VolumeGroup>();
                    }

                    map[volume].Add(volumeGroup);
                }
            }

            foreach (var volume in map.Keys)
            {
                //Merge single volume which belongs to different volume groups.
                //Use memoization technique (dynamic programming).
                if (result.Any(x => x.Volumes.Contains(volume, volumeNameComparer)))
                {
                    // This volume was already reached from an earlier starting volume, so it is
                    // already in a result group.
                    continue;
                }

                // Work list for a breadth-first walk, starting from this volume.
                var mergedVolumeList = new VolumesCollection
                {
                    volume
                };

                //Recursively get all volumes which belongs to one volume group
                for (int i = 0; i < mergedVolumeList.Count; ++i)
                {
                    // The loop bound grows as volumes are appended and stops once a pass adds
                    // nothing new. Trace with groups {A,B}, {B,C} and {D}: starting at A adds B, B
                    // adds C, C adds nothing, giving {A,B,C}; later B and C are skipped, and D
                    // gives {D}.
                    var subVolumesCollection = map[mergedVolumeList[i]].SelectMany(x => x.Volumes).Distinct(volumeNameComparer);
                    // ToList evaluates the Except against mergedVolumeList before AddRange changes
                    // that same list.
                    mergedVolumeList.AddRange(subVolumesCollection.Except(mergedVolumeList, volumeNameComparer).ToList());
                }

                result.Add(new VolumeGroup { Volumes = mergedVolumeList });
            }

            return result;
        }

        /// <summary>
        /// Find the IPv4 "default" IP address in the set of available addresses.
        /// </summary>
        /// <param name="metadata">The agent metadata</param>
        /// <returns>An IP address</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "I think the logic is clear enough in this case")]
        public static IPAddress GetDefaultIPv4Address(ICommonMetadata metadata)
        {
            // Tries three tiers in order: an adapter address that matches the host's DNS entry,
            // then the first usable IPv4 address on an enabled and connected adapter, then the
            // first IPv4 entry in IPAddresses; with none of these it returns 0.0.0.0.
            _logger.Debug("Attempting to guess default IP address");
            try
            {
                // Resolves this machine's own name; a SocketException falls through to the adapter
                // heuristic, but any other exception propagates to the caller.
                var hostEntry = System.Net.Dns.GetHostEntry(Environment.MachineName);
                // Check if DNS is setup correctly, and attempt to find the entry in DNS that matches one of our adapter entries.
                var validDnsAddresses = from ae in hostEntry.AddressList
                                        where ae.AddressFamily == AddressFamily.InterNetwork
                                        where !System.Net.IPAddress.IsLoopback(ae)
                                        where !IsLinkLocalAddress(ae)
                                        select ae;
                // The deferred DNS query is re-evaluated for each adapter address over the
                // already-fetched list. Matching is by string form, and the first match in
                // metadata.IPAddresses order wins, not the first in DNS order.
                foreach (var adapterAddress in metadata.IPAddresses)
                {
                    if (validDnsAddresses.Any(address => address.ToString() == adapterAddress.Address))
                    {
                         _logger.Debug("Found adapter address '{0}' matching host DNS entry; this address is default",
                                     adapterAddress.Address);
                        return adapterAddress;
                    }
                }
            }
            catch (SocketException ex)
            {
                _logger.DebugException(ex,
                                       "Failed to get core's IPv4 address by resolving its hostname; trying network metadata instead");
            }

            _logger.Debug("Unable to determine IP address by matching DNS lookups to adapter addresses; falling back to heuristic based on adapter addresses only");
            // Adapters are tried in list order; the first one that is enabled, connected and has
            // an IPv4 address that is neither loopback nor link-local supplies the result.
            foreach (var adapter in metadata.NetworkAdapters)
            {
                if (!adapter.IsEnabled)
                {
                    // If the adapter isn't enabled, it's sure as heck not used for communicating with the core.
                    continue;
                }
                //-1 "unknownConnection"
                //0  "disconnected"
                //1  "connecting"
                //2  "connected"
                //3  "disconnecting"
                //4  "hardwareNotPresent"
                //5  "hardwareDisabled"
                //6  "hardwareMalfunction"
                //7  "mediaDisconnected"
                //8  "authenticating"
                //9  "authenticationSucceeded"
                //10 "authenticationFailed"
                //11 "invalidAddress"
                //12 "credentialsRequired"
                if (adapter.Status != NetworkConnectionStatus.connected)
                {
                    continue;
                }
                // Every entry must be a string that IPAddress.Parse accepts; a malformed entry
                // throws a FormatException, which is not caught here.
                var workingAddresses = from aa in adapter.IPAddresses.Cast<string>().Select(n => System.Net.IPAddress.Parse(n))
                                       where aa.AddressFamily == AddressFamily.InterNetwork
                                       where !System.Net.IPAddress.IsLoopback(aa)
                                       where !IsLinkLocalAddress(aa)
                                       select aa;
                var workingAddress = workingAddresses.FirstOrDefault();
                if (null != workingAddress)
                {
                    _logger.Debug("Using address {0} on adapter {1} as default address", workingAddress, adapter.ConnectionName);
                    // Unlike the other tiers, this returns a new object rather than an entry from
                    // metadata.IPAddresses.
                    return new IPAddress { AddressFamily = workingAddress.AddressFamily.ToString(), Address = workingAddress.ToString() };
                }
            }

            // When no IPAddress properties are determined as "default", pick the first in the IPAddressesCollection.
            var fallbackAddress = metadata.IPAddresses.FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork.ToString());
            // This last tier filters only by family, so a loopback or link-local address can be
            // returned at this stage.
            if (null != fallbackAddress)
            {
                _logger.Warn("No suitable adapter address found; falling back to address {0}", fallbackAddress.Address);
                return fallbackAddress;
            }

            _logger.Warn("No IP addresses found for this system; no default address is available");
            return new IPAddress { AddressFamily = System.Net.IPAddress.Any.AddressFamily.ToString(), Address = System.Net.IPAddress.Any.ToString() };
        }

        /// <summary>
        /// Copies each current WMI deduplication job into the contract type. The enum fields are
        /// converted by numeric cast, so their numbering must match the WMI values; the query is
        /// not wrapped in ExecuteWmi, so WMI errors propagate.
        /// </summary>
        public DeduplicationJobInfoCollection GetCurrentDeduplicationJobs()
        {
            var newJobInfoCollection = new DeduplicationJobInfoCollection();
            var jobInfos = _deduplicationWmiWrapper.Value.GetCurrentDeduplicationJobs();
            foreach (var jobInfo in jobInfos)
            {
                DeduplicationJobInfo newJobInfo = new DeduplicationJobInfo
                {
                    Full = jobInfo.Full,
                    Id = jobInfo.Id,
                    JobType = (DeduplicationJobType)(int)jobInfo.JobType,
                    Memory = jobInfo.Memory,
                    Priority = (DeduplicationJobPriority)(int)jobInfo.Priority,
                    ProcessId = jobInfo.ProcessId,
                    Progress = jobInfo.Progress,
                    ReadOnly = jobInfo.ReadOnly,
                    ScheduleType = (DeduplicationJobScheduleType)(int)jobInfo.ScheduleType,
                    StartTime = jobInfo.StartTime,
                    State = (DeduplicationJobState)(int)jobInfo.State,
                    StopWhenSystemBusy = jobInfo.StopWhenSystemBusy,
                    Volume = jobInfo.Volume,
                    VolumeId = jobInfo.VolumeId
                };
                newJobInfoCollection.Add(newJobInfo);
            }
            return newJobInfoCollection;
        }

        /// <summary>
        /// Azure is checked first and only on Vista or newer, and an Azure result takes precedence
        /// over EC2. Failures of the Azure check are logged (Win32Exception at trace level, others
        /// as warnings) and treated as not Azure; if neither cloud applies, CloudType is left
        /// unchanged.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Should not throw")]
        public void ResolveCloudType(ICommonMetadata metadata)
        {
            // Cloud type detection works only on Vista or newer
            if (metadata.OSVersion.IsVistaOrNewer())
            {
                bool isWindowsAzure = false;

                try
                {
                    // Try to detect Windows Azure
                    isWindowsAzure = IsWindowsAzureCloud();
                }
                catch (Win32Exception ex)
                {
                    _logger.TraceException(ex, "Failed to collect Cloud Type information about Windows Azure");
                }
                catch (Exception ex)
                {
                    _logger.WarnException(ex, "Failed to collect Cloud Type information about Windows Azure");
                }

                if (isWindowsAzure)
                {
                    // Partial support for Windows Azure
                    metadata.CloudType = Contracts.Cloud.CloudType.MicrosoftAzure;
                    return;
                }
            }

            // IsEc2Instance must already have been set on the metadata before this is called; it
            // is only read here.
            if (metadata.IsEc2Instance)
            {
                metadata.CloudType = Contracts.Cloud.CloudType.AmazonEC2;
            }
        }

        #region Helper Methods

        /// <summary>
        /// Adds every Oracle instance whose first data file lies on volumeName and returns the same
        /// components object. OracleComponents is replaced on each call even when no instance
        /// matches; the object is returned untouched when Oracle is absent or has no homes, and
        /// Homes must be non-null when Oracle is installed.
        /// </summary>
        public VolumeComponents GetOracleServerComponentsForVolume(AgentMetadata metadata, VolumeName volumeName, VolumeComponents components)
        {
            if (metadata.OracleMetadata == null ||
                !metadata.OracleMetadata.IsOracleServerInstalled ||
                metadata.OracleMetadata.Homes.Any() == false)
            {
                return components;
            }

            components.OracleComponents = new OracleComponents { Instances = new OracleInstanceCollection() };

            var homes = metadata.OracleMetadata.Homes;

            foreach (var home in homes)
            {
                foreach (var instance in home.Instances)
                {
                    // Only the first data file decides: an instance with no database, or with no
                    // data files, is skipped, and an instance whose files span volumes is
                    // attributed only to the volume of its first file.
                    var database = instance.Database;

                    // Check if database exists and has one or more datafiles
                    if (database != null && database.DataFiles.FirstOrDefault() is OracleDataFile file)
                    {
                        // Check if there is a datafile on the volume
                        if (IsPathOnVolume(metadata, volumeName, null, file.Path))
                        {
                            // Add the instance to this metadata object
                            components.OracleComponents.Instances.Add(instance);
                        }
                    }
                }
            }

            return components;
        }

        private static bool IsWindowsAzureCloud()
        {
            return AzureVMChecker.IsAzureVM();
        }

        /// <summary>
        /// Factory for _commonMetadataWmi. Lazy in its default mode caches an exception thrown here
        /// and rethrows it on every later access to _commonMetadataWmi.Value.
        /// </summary>
        private CommonMetadataWmi GetCommonMetadataWmi()
        {
            var wmiData = new CommonMetadataWmi
            {
                OSCaption = GetOSCaption(),
                VirtualMachineType = GetVirtualMachineType()
            };

            // The storage controller query swallows WMI errors, whereas the caption and virtual
            // machine type queries above do not.
            wmiData.StorageControllers.AddRange(GetStorageControllers());

            return wmiData;
        }

        private static bool IsLinkLocalAddress(System.Net.IPAddress address)
        {
            if (address.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }

            byte[] addressBytes = address.GetAddressBytes();
            byte[] linkLocalNetworkBytes = _linkLocalRangeNetworkAddress.GetAddressBytes();
            byte[] linkLocalSubnetMaskBytes = _linkLocalRangeSubnetMask.GetAddressBytes();

            for (int i = 0; i < addressBytes.Length; ++i)
            {
                if ((addressBytes[i] & linkLocalSubnetMaskBytes[i]) != linkLocalNetworkBytes[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// An explicit volume name is preferred; the path is used only when the name is null or
        /// empty.
        /// </summary>
        private static void AddVolumeToVolumeGroup(AgentMetadata metadata, VolumeGroup volumeGroup, string path, VolumeName volumeName)
        {
            if (volumeName.IsNullOrEmpty())
            {
                AddPathToVolumeGroup(metadata, volumeGroup, path);
                return;
            }

            AddVolumeNameToVolumeGroup(metadata, volumeGroup, volumeName);
        }

        private static void AddPathToVolumeGroup(AgentMetadata metadata, VolumeGroup volumeGroup, string path)
        {
            var volume = GetVolumeForPath(metadata, path);

            // Contains is called without a comparer, unlike in MergeVolumeGroups; both helpers
            // return objects taken from metadata.Volumes, so adding the same volume again for
            // another file of the group is skipped.
            if (volume != null && !volumeGroup.Volumes.Contains(volume))
            {
                volumeGroup.Volumes.Add(volume);
            }
        }

        private static void AddVolumeNameToVolumeGroup(AgentMetadata metadata, VolumeGroup volumeGroup, VolumeName volumeName)
        {
            var volume = GetVolumeForName(metadata, volumeName);

            if (volume != null && !volumeGroup.Volumes.Contains(volume))
            {
                volumeGroup.Volumes.Add(volume);
            }
        }

        /// <summary>
        /// Each application's components are computed independently against the same volume:
        /// Exchange and SQL Server use stored volume names where present, while Oracle resolves by
        /// path only.
        /// </summary>
        private VolumeComponents GetComponentsForVolume(AgentMetadata metadata, Volume volume)
        {
            var components = new VolumeComponents
            {
                VolumeName = volume.Name
            };

            GetExchangeComponentsForVolume(metadata, volume, components);
            GetSqlServerComponentsForVolume(metadata, volume, components);
            GetOracleServerComponentsForVolume(metadata, volume.Name, components);

            return components;
        }

        /// <summary>
        /// Creates ExchangeComponents whenever Exchange is installed, even when nothing lies on
        /// this volume. A legacy storage group is included when its system or log path is on the
        /// volume, and also whenever any of its mail store databases is.
        /// </summary>
        private static void GetExchangeComponentsForVolume(AgentMetadata metadata, Volume volume, VolumeComponents components)
        {
            if (metadata.ExchangeMetadata == null ||
                !metadata.ExchangeMetadata.IsExchangeInstalled ||
                metadata.ExchangeMetadata.ExchangeServer == null)
            {
                return;
            }

            components.ExchangeComponents = new ExchangeComponents();

            if (metadata.ExchangeMetadata.ExchangeServer.LegacyStorageGroups != null)
            {
                foreach (var legacyStorageGroup in metadata.ExchangeMetadata.ExchangeServer.LegacyStorageGroups)
                {
                    if (IsPathOnVolume(metadata, volume.Name, legacyStorageGroup.SystemVolume, legacyStorageGroup.SystemPath) ||
                        IsPathOnVolume(metadata, volume.Name, legacyStorageGroup.LogVolume, legacyStorageGroup.LogFilePath))
                    {
                        components.ExchangeComponents.AddLegacyStorageGroupToComponent(legacyStorageGroup);
                    }

                    foreach (var mailStore in legacyStorageGroup.MailStores)
                    {
                        if (IsPathOnVolume(metadata, volume.Name, mailStore.ExchangeDatabaseVolume, mailStore.ExchangeDatabasePath))
                        {
                            // The parent storage group is added before the mail store, which is
                            // then recorded under that group's ObjectGuid.
                            components.ExchangeComponents.AddLegacyStorageGroupToComponent(legacyStorageGroup);
                            components.ExchangeComponents.AddLegacyMailStoreToComponent(legacyStorageGroup.ObjectGuid, mailStore);
                        }
                    }
                }
            }

            if (metadata.ExchangeMetadata.ExchangeServer.MailStores != null)
            {
                foreach (var mailStore in metadata.ExchangeMetadata.ExchangeServer.MailStores)
                {
                    if (IsPathOnVolume(metadata, volume.Name, mailStore.ExchangeDatabaseVolume, mailStore.ExchangeDatabasePath))
                    {
                        components.ExchangeComponents.AddMailStoreToComponent(mailStore);
                    }
                }
            }
        }

        /// <summary>
        /// Picks one representative data file per database: the default file group (the first one
        /// when several are flagged, or the first group when none is), then the primary data file
        /// within it (chosen the same way). The database and its instance are added only when that
        /// one file lies on the volume.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "That's OK")]
        private static void GetSqlServerComponentsForVolume(AgentMetadata metadata, Volume volume, VolumeComponents components)
        {
            if (metadata.SqlMetadata == null ||
                !metadata.SqlMetadata.IsSqlServerInstalled ||
                metadata.SqlMetadata.Instances == null)
            {
                return;
            }

            components.SqlServerComponents = new SqlServerComponents();

            foreach (var instance in metadata.SqlMetadata.Instances)
            {
                foreach (var database in instance.Databases)
                {
                    // ToList, so that the Any, Count and First calls below do not re-run the
                    // filter.
                    var defaultFileGroups = database.FileGroups.Where(x => x.IsDefault).ToList();
                    FileGroup fileGroup = null;
                    if (defaultFileGroups.Any())
                    {
                        // Any is already known to be true here, so the else-if below only sees a
                        // count of exactly one, and Single cannot throw.
                        if (defaultFileGroups.Count() > 1)
                        {
                            _logger.Trace("'{0}' default file groups have been found for database '{1}'. The following file groups have default flag: '{2}'. Will use first file group as default.",
                                        defaultFileGroups.Count(),
                                        database.Name,
                                        string.Join(",", defaultFileGroups.Select(x => x.Name)));

                            fileGroup = defaultFileGroups.First();
                        }
                        else if (defaultFileGroups.Count() == 1)
                        {
                            fileGroup = defaultFileGroups.Single();
                        }
                    }
                    else
                    {
                        _logger.Warn("No default file groups have been found for database '{0}'. Will use first file group as default.", database.Name);
                        // Null when the database has no file groups at all; that database is then
                        // skipped.
                        fileGroup = database.FileGroups.FirstOrDefault();
                    }

                    if (fileGroup != null)
                    {
                        _logger.Trace("'{0}' file group is considered as default for database '{1}'", fileGroup.Name, database.Name);
                    }
                    else
                    {
                        _logger.Warn("Default file group has been found for database '{0}'", database.Name);
                    }

                    if (fileGroup != null)
                    {
                        var primaryDataFiles = fileGroup.DataFiles.Where(x => x.IsPrimary).ToList();
                        DataFile primaryDataFile = null;
                        if (primaryDataFiles.Any())
                        {
                            if (primaryDataFiles.Count() > 1)
                            {
                                _logger.Warn("'{0}' primary data files have been found in file group '{1}' for database '{2}'. The following data files have primary flag: '{3}'. Will use first data file as primary.",
                                            primaryDataFiles.Count(),
                                            fileGroup.Name,
                                            database.Name,
                                            string.Join(",", primaryDataFiles.Select(x => x.Path)));

                                primaryDataFile = primaryDataFiles.First();
                            }
                            else if (primaryDataFiles.Count() == 1)
                            {
                                primaryDataFile = primaryDataFiles.Single();
                            }
                        }
                        else
                        {
                            _logger.Trace("No primary data files have been found in file group '{0}' for database '{1}'. Will use first data file as default.", fileGroup.Name, database.Name);
                            // Null when the chosen file group has no data files; that database is
                            // then skipped.
                            primaryDataFile = fileGroup.DataFiles.FirstOrDefault();
                        }

                        if (primaryDataFile != null)
                        {
                            _logger.Trace("'{0}' data file is considered as default in file group '{1} for database '{2}''", primaryDataFile.Path, fileGroup.Name, database.Name);
                        }
                        else
                        {
                            _logger.Warn("Primary data file has not been found in file group '{0}' for database '{1}'", fileGroup.Name, database.Name);
                        }

                        if (primaryDataFile != null)
                        {
                            // Compares against PathVolume when it is set and equals the volume
                            // name, and otherwise resolves the file's path to a volume.
                            if (IsPathOnVolume(metadata, volume.Name, primaryDataFile.PathVolume, primaryDataFile.Path))
                            {
                                components.SqlServerComponents.AddInstanceToComponent(instance);
                                components.SqlServerComponents.AddDatabaseToComponent(instance.Name, database);
                            }
                        }
                    }
                }

                // Workaround for FBBackup-989
                if (instance.MetadataError != null)
                {
                    // We don't have any info about this instance because it fails on metadata gathering.
                    // However we still need this instance. It means that selected volume is part of this instance.
                    // Because metadata gathering failed we will backup whole instance because we don't know database-volume corresponding.
                    if (components.SqlServerComponents.Instances.All(i => i.Name != instance.Name))
                    {
                        // The condition does not depend on the volume, so an instance with a
                        // metadata error is added to the components of every volume once, matched
                        // by name.
                        components.SqlServerComponents.AddInstanceToComponent(instance);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true directly when objectVolume is set and equals the candidate; otherwise the
        /// path decides. Example: with objectVolume D and candidate E, the result is still true if
        /// the path lies under a folder mount point belonging to E.
        /// </summary>
        private static bool IsPathOnVolume(AgentMetadata metadata, VolumeName candidateVolume, VolumeName objectVolume, string path)
        {
            if (objectVolume.IsNullOrEmpty() || candidateVolume != objectVolume)
            {
                var volume = GetVolumeForPath(metadata, path);
                return volume != null && volume.Name == candidateVolume;
            }

            return true;
        }

        /// <summary>
        /// Longest-prefix match: every mount point that the path starts with (case-insensitive,
        /// trailing separators trimmed on both sides) is a candidate, and the longest wins. For
        /// D:\Data\Mount\db.mdf, with D:\ on one volume and D:\Data\Mount\ on another, the second
        /// (length 14 versus 3) is chosen; a null or empty path yields null.
        /// </summary>
        private static Volume GetVolumeForPath(AgentMetadata metadata, string path)
        {
            var longestMountPoint = (from vol in metadata.Volumes
                                     where vol.MountPoints != null
                                     from mp in vol.MountPoints
                                     where !string.IsNullOrEmpty(path) && path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).StartsWith(mp.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
                                     select new { Volume = vol, MountPoint = mp })
                                    .Select(a => new { a.Volume, Length = a.MountPoint.Length })
                                    .ToList();

            // OrderByDescending is stable, so among equal lengths the volume that comes first in
            // metadata.Volumes wins.
            return longestMountPoint.Any() ? longestMountPoint.OrderByDescending(mv => mv.Length).First().Volume : null;
        }

        private static Volume GetVolumeForName(AgentMetadata metadata, VolumeName volumeName)
        {
            // First volume whose Name compares equal with ==; null when there is none.
            return metadata.Volumes.FirstOrDefault(x => x.Name == volumeName);
        }

        /// <summary>
        /// Gives the summary fields fresh empty collections and sets the identity fields, so
        /// repeated gathering into one object starts clean.
        /// </summary>
        private void SetupSummaryInitialValues(ICommonSummaryMetadata metadata)
        {
            metadata.AgentId = Id;
            metadata.Disks = new DiskCollection();
            metadata.HostName = HostName;
            metadata.Volumes = new VolumesCollection();
        }

        /// <summary>
        /// Resets the collections that exist only on the full metadata; this is not called for
        /// summary metadata.
        /// </summary>
        private static void SetupInitialValues(ICommonMetadata metadata)
        {
            metadata.IPAddresses = new IPAddressesCollection();
            metadata.NetworkAdapters = new NetworkAdapterCollection();
            metadata.Processors = new ProcessorCollection();
            metadata.Version = Version;
            metadata.Devices = new DevicesCollection();
            metadata.Drivers = new DriversCollection();
        }

        /// <summary>
        /// Copies each disk from the storage snapshot together with the names of its volumes and
        /// its area metadata; BytesPerSector is narrowed to uint by the cast.
        /// </summary>
        private static void GetDiskInformation(ICommonSummaryMetadata metaData, IStorageMetadata storageMetadata)
        {
            foreach (var diskMetadata in storageMetadata.Disks)
            {
                var disk = new Disk
                {
                    BytesPerSector = (uint)diskMetadata.BytesPerSector,
                    Capacity = diskMetadata.Capacity,
                    DiskNumber = diskMetadata.Number,
                    Name = diskMetadata.Name,
                    Id = diskMetadata.Id,
                    PartitionStyle = diskMetadata.PartitionStyle,
                    IsDynamic = diskMetadata.IsDynamic,
                    SectorsPerTrack = diskMetadata.SectorsPerTrack,
                    TracksPerCylinder = diskMetadata.TracksPerCylinder,
                    IsReadOnly = diskMetadata.IsReadOnly,
                    BusType = diskMetadata.BusType,
                    IsOnline = diskMetadata.IsOnline
                };

                foreach (var volumeMetadata in diskMetadata.GetVolumes())
                {
                    disk.VolumeNames.Add(volumeMetadata.Name);
                }

                foreach (var area in diskMetadata.DiskAreas)
                {
                    disk.Areas.Add(area.GetAreaMetadata());
                }

                metaData.Disks.Add(disk);
            }
        }

        /// <summary>
        /// Runs three queries once before the loop (deduplicated volumes, quotas and page-file
        /// roots), then maps each snapshot volume onto a new Volume and looks up its flags in those
        /// lists.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic",
            Justification = "The linux conditional compilation uses an instance member")]
        private void GetVolumeInformation(ICommonSummaryMetadata metaData, IStorageMetadata storageMetadata)
        {
            // Deduplicated volumes are queried only when SetDeduplicationSupport has marked the OS
            // as supporting deduplication; a WMI failure there, or in the quota query, becomes an
            // empty list.
            var deduplicationVolumes = metaData.OSSupportsDeduplication
                                          ? ExecuteWmi(() => _deduplicationWmiWrapper.Value.GetDeduplicatedVolumes(), true)
                                                .ToList()
                                          : Enumerable.Empty<string>().ToList();
            var quotas = ExecuteWmi(() => _wmiWrapper.GetVolumesQuota(), true).ToList();
            // Page-file names are reduced to their roots, for example "C:\pagefile.sys" becomes
            // "C:\". Here isSafe is false, so a WmiException caught by ExecuteWmi is rethrown and
            // ends the whole gathering call.
            var pageFileDriveLetters = ExecuteWmi(() => _wmiWrapper.GetPageFileNames().Select(Path.GetPathRoot), false).ToList();

            foreach (var volumeMetadata in storageMetadata.Volumes)
            {
                var volume = CreateVolume(metaData.OSVersion);
                // A quota matches by either the display name or the GUID name of the volume; the
                // first match wins, or null when none matches.
                volume.Quota = quotas.FirstOrDefault(quota => quota.VolumePath == volumeMetadata.Name.DisplayName || quota.VolumePath == volumeMetadata.Name.GuidName);
                volume.AllocationUnitSize = (uint)volumeMetadata.AllocationUnitSize;
                volume.DeviceId = volumeMetadata.DeviceName;
                volume.DisplayName = volumeMetadata.DisplayName;
                volume.FormattedCapacity = volumeMetadata.Capacity;
                volume.IsBoot = volumeMetadata.IsBoot;
                volume.IsSystem = volumeMetadata.IsSystem;
                volume.IsSimple = volumeMetadata.IsSimple;
                volume.Label = volumeMetadata.Label;
                volume.MountPoints = new MountPointsCollection();
                // Sorting by the absolute compare result puts an exact case-insensitive match of
                // the primary mount point first, since that scores 0; without a primary mount
                // point, the access paths keep their original order.
                volume.MountPoints.AddRange(
                    string.IsNullOrEmpty(volumeMetadata.PrimaryMountPoint)
                        ? volumeMetadata.AccessPaths
                        : volumeMetadata.AccessPaths.OrderBy(x => Math.Abs(string.Compare(volumeMetadata.PrimaryMountPoint, x, StringComparison.OrdinalIgnoreCase))));
                volume.Name = volumeMetadata.Name;
                volume.RawCapacity = volumeMetadata.RawPartitionTotalSize;
                volume.SerialNumber = volumeMetadata.SerialNumber;
                // Used capacity is derived, for example 500 GB capacity with 120 GB free gives 380
                // GB used.
                volume.UsedCapacity = volumeMetadata.Capacity - volumeMetadata.FreeSpace;
                volume.IsNotSuitableForVss = volumeMetadata.IsNotSuitableForVss;
                volume.FileSystem = volumeMetadata.FileSystem;
                volume.IsReadOnly = volumeMetadata.IsReadOnly;
                volume.VolumeIndex = volumeMetadata.VolumeIndex;
                volume.HasBootIndicator = volumeMetadata.HasBootIndicator;
                // True only when the display name equals one of the page-file root strings
                // exactly, such as "C:\".
                volume.HasPageFile = pageFileDriveLetters.Contains(volumeMetadata.DisplayName);
                // Matched by GUID name only; a volume with a null Name or GuidName is reported as
                // not deduplicated.
                volume.IsDeduplicationEnabled = volumeMetadata.Name != null && volumeMetadata.Name.GuidName != null && deduplicationVolumes.Contains(volumeMetadata.Name.GuidName);

                if (!string.IsNullOrEmpty(volumeMetadata.PrimaryMountPoint))
                {
                    // Only volumes with a non-empty primary mount point are checked; for the
                    // others the flag keeps its default value.
                    volume.IsSingleInstanceStorageEnabled = Directory.Exists(Path.Combine(volumeMetadata.PrimaryMountPoint, SisFolder));
                }

                // ContainsRunningService is true when any access path is a substring of the entry
                // assembly's location, for example access path "C:\" with the service installed
                // under "C:\Program Files"; when no entry assembly exists, the flag is left unset.
                if (volumeMetadata.PrimaryMountPoint != null)
                {
                    var entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
                    if (entryAssembly != null)
                    {
                        string assemblyLocation = entryAssembly.Location;
                        volume.ContainsRunningService = volumeMetadata.AccessPaths.Any(assemblyLocation.Contains);
                    }
                }

                var simpleVolumeMetadata = volumeMetadata as ISimpleVolumeMetadata;
                // Volumes that do not implement ISimpleVolumeMetadata get PartitionType.Unknown.
                volume.PartitionType = simpleVolumeMetadata?.PartitionType ?? PartitionType.Unknown;

                foreach (var diskMetadata in volumeMetadata.Disks)
                {
                    volume.DiskNumbers.Add(diskMetadata.Number);
                }

                metaData.Volumes.Add(volume);
            }
        }

        /// <summary>
        /// Waits up to MetadataGatheringTimeout ms when this call started the task, and 1 ms
        /// otherwise, then reads the last stored result whether or not the task finished. If it is
        /// still running, the previous run's value is used (false before any check has completed
        /// with true).
        /// </summary>
        private void SetDeduplicationSupport(ICommonSummaryMetadata metadata, bool shouldWait)
        {
            var taskCompleted = _dedupSupportTask.Wait(shouldWait ? MetadataGatheringTimeout : 1);
            metadata.OSSupportsDeduplication = _lastDedupSupportResult;
            _logger.Trace("Get duplication metadata task is completed: {0}. We waited for it: {1}. Suppose duplication is supported: {2}", taskCompleted, shouldWait, metadata.OSSupportsDeduplication);
        }

        /// <summary>
        /// Chooses LinuxVolume when the OS family is Linux, and a plain Volume otherwise.
        /// </summary>
        private static Volume CreateVolume(OperatingSystemFamily operatingSystemFamily)
        {
            if (operatingSystemFamily.IsLinux())
            {
                return new LinuxVolume();
            }

            return new Volume();
        }

        private Contracts.WmiApi.Environment.VirtualMachineType GetVirtualMachineType()
        {
            return _wmiWrapper.GetVirtualMachineType();
        }

        /// <summary>
        /// Returns an empty caption when GetOSInfo returns null.
        /// </summary>
        private string GetOSCaption()
        {
            string caption = string.Empty;

            var osInfo = _wmiWrapper.GetOSInfo();
            if (osInfo != null)
            {
                caption = osInfo.WmiVersionInfo.Caption;
            }

            return caption;
        }

        private void GetPhysicalMemory(ICommonSummaryMetadata metadata)
        {
            // The rounding reports memory in 64 MiB steps, so small differences in installed
            // memory report the same value.
            metadata.PhysicalMemory = MegabytesRoundedToNearest64(_win32.GetTotalPhysicalMemory());
        }

        /// <summary>
        /// Produces "host.domain" when a domain name is set, and the bare host name otherwise.
        /// </summary>
        private static void GetFQDN(ICommonMetadata metaData)
        {
            // Grab the FQDN metadata
            IPGlobalProperties ipGlobalproperties = IPGlobalProperties.GetIPGlobalProperties();
            string hostname = ipGlobalproperties.HostName;
            string domainName = ipGlobalproperties.DomainName;
            if (String.IsNullOrEmpty(domainName))
            {
                metaData.FullyQualifiedDomainName = hostname;
            }
            else
            {
                metaData.FullyQualifiedDomainName = String.Format(CultureInfo.InvariantCulture, "{0}.{1}", ipGlobalproperties.HostName, ipGlobalproperties.DomainName);
            }
        }

        private void GetProcessors(ICommonMetadata metaData)
        {
            // The processor list is read once per instance and appended to the collection that was
            // emptied during setup.
            metaData.Processors.AddRange(_processors.Value);
        }

        private void GetNICInformation(ICommonMetadata metaData)
        {
            // NIC, aka Adapter
            metaData.NetworkAdapters.AddRange(_win32.GetNetworkAdapters());
        }

        /// <summary>
        /// Truncates to whole MiB, rounds up to the next multiple of 64 MiB, and returns bytes. For
        /// example, 8,100 MiB leaves a remainder of 36, so it becomes 8,100 + 64 − 36 = 8,128 MiB,
        /// which is 8,128 × 1,048,576 bytes; anything under 1 MiB returns 0.
        /// </summary>
        private static ulong MegabytesRoundedToNearest64(ulong value)
        {
            // This part of the algorithm finds how many 64's we have rounded up.
            ulong value64 = value / 1024 / 1024;
            if (value64 % 64 != 0)
            {
                value64 = ((value64 + 64) - (value64 % 64));
            }

            return value64 * 1024 * 1024;
        }

        /// <summary>
        /// Never throws: a WmiException quietly yields false, and any other exception is logged as
        /// a warning and also yields false, so the background task that runs this does not fault.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Keep calm")]
        private bool GetDeduplicationSupport()
        {
            try
            {
                return _wmiWrapper.IsRoleInstalled(DeduplicationRoleId);
            }
            catch (WmiException)
            {
                return false;
            }
            catch (Exception ex)
            {
                _logger.WarnException(ex, "Unable to check if OS supports duplication.");
                return false;
            }
        }

        /// <summary>
        /// Only the Windows 8, 8.1, 10 and 10_v2 families query storage pools; others get
        /// IsStoragePoolEnabled false and no pool data. Pools count as enabled when any pool is
        /// non-primordial, and node dependencies are read only on the two Windows 10 families.
        /// </summary>
        private void GetStoragePoolSupport(ICommonSummaryMetadata metadata)
        {
            if (metadata.OSVersion != OperatingSystemFamily.Windows8 &&
                metadata.OSVersion != OperatingSystemFamily.Windows8_1 &&
                metadata.OSVersion != OperatingSystemFamily.Windows10 &&
                metadata.OSVersion != OperatingSystemFamily.Windows10_v2)
            {
                metadata.IsStoragePoolEnabled = false;
                return;
            }

            // A WmiException is swallowed, so any fields already assigned before the failure keep
            // their values and the rest stay unset.
            try
            {
                metadata.StoragePools = _storagePoolWmiWrapper.Value.GetStoragePoolCollection();
                metadata.IsStoragePoolEnabled = IsStoragePoolEnabled(metadata.StoragePools);
                metadata.VirtualDisks = _storagePoolWmiWrapper.Value.GetVirtualDiskCollection();

                if (metadata.OSVersion == OperatingSystemFamily.Windows10 || metadata.OSVersion == OperatingSystemFamily.Windows10_v2)
                {
                    metadata.StorageNodes = _storagePoolWmiWrapper.Value.GetStorageNodeCollection();
                    _storagePoolWmiWrapper.Value.RetrieveStoragePoolNodeDependencies(metadata.StoragePools, metadata.StorageNodes);
                }

                _storagePoolWmiWrapper.Value.RetrieveStoragePoolVirtualDiskDependencies(metadata.StoragePools, metadata.VirtualDisks);
                // Gathers every disk number used by any virtual disk; a volume is flagged as
                // Storage Spaces when any of its own disk numbers is among them.
                uint[] diskNumbers = metadata.VirtualDisks.SelectMany(x => x.DiskNumbers).ToArray();

                foreach (Volume volume in metadata.Volumes)
                {
                    volume.IsStorageSpaces = volume.DiskNumbers.Intersect(diskNumbers).Any();
                }
            }
            catch (WmiException)
            {
            }
        }

        /// <summary>
        /// Starts a new check and returns true when there is no task yet or the previous one has
        /// finished; when a check is still running, that task is left in place and false is
        /// returned. The lock makes the check-and-replace atomic between concurrent callers.
        /// </summary>
        private bool StartGetDeduplicationSupport()
        {
            lock (_dedupTaskLock)
            {
                //We have another pending call to get deduplication.
                if (_dedupSupportTask != null && _dedupSupportTask.IsCompleted != true)
                {
                    return false;
                }

                _dedupSupportTask = Task.Factory.StartNew(() =>
                {
                    var deduplicationSupported = GetDeduplicationSupport();
                    // The result is published through the volatile field rather than as a task
                    // result, so SetDeduplicationSupport can read the last value even when the
                    // task has not finished.
                    _lastDedupSupportResult = deduplicationSupported;
                });

                return true;
            }
        }

        /// <summary>
        /// Read from the registry through WMI; only a value of 1 counts as enabled, and a
        /// WmiException is logged and yields false.
        /// </summary>
        private bool GetSecureBootState()
        {
            try
            {
                return _wmiWrapper.GetIntRegistryValue(RegistrySecureBootState, "UEFISecureBootEnabled") == 1;
            }
            catch (WmiException ex)
            {
                _logger.WarnException(ex, "Unable to determine 'Secure Boot' state");
                return false;
            }
        }

        private static bool IsSingleInstanceStorageSupported()
        {
            // Checks only that a service with this name is installed; whether it is running is not
            // checked.
            return ServiceController.GetServices().Any(x => x.ServiceName == SisService);
        }

        private static bool IsStoragePoolEnabled(IEnumerable<StoragePool> storagePoolCollection)
        {
            return storagePoolCollection.Any(storagePool => storagePool.IsPrimordial == false);
        }

        /// <summary>
        /// Existence of the key alone decides; it is opened and disposed only for that test.
        /// </summary>
        private static bool IsWinPE()
        {
            using (RegistryKey winpeKey = Registry.LocalMachine.OpenSubKey(WinPERegistryKey))
            {
                return null != winpeKey;
            }
        }

        /// <summary>
        /// Returns the parsed revision, or 0 when the key is missing, the value is missing, or its
        /// text does not parse as uint; 0 is below RefsSupportRevision, so on build 17134 a missing
        /// revision reports no support.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate",
            Justification = "Should be a method")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Catch several exception types")]
        private static uint GetUpdateBuildRevision()
        {
            using (RegistryKey ntCurrentVersion = Registry.LocalMachine.OpenSubKey(CurrentVersionRegistryKey))
            {
                if (null != ntCurrentVersion)
                {
                    uint result;
                    object ubrValue = ntCurrentVersion.GetValue(UbrParamName);
                    if (null != ubrValue && uint.TryParse(ubrValue.ToString(), out result))
                    {
                        return result;
                    }
                }
            }
            return 0;
        }

        private bool IsRefsSupported()
        {
            // Combines the WinPE test and the update revision with the native version info; this
            // runs once, through _isRefsSupported.
            return IsRefsMountSupportedOSVersion(IsWinPE(), GetUpdateBuildRevision());
        }

        /// <summary>
        /// Starts from true, and only Windows 10.0 builds can turn it false. Examples: WinPE 18362
        /// gives false and WinPE 19041 gives true; non-WinPE build 17500 gives false; build 17134
        /// on a server with revision 600 gives false, while revision 700 gives true.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate",
            Justification = "Should be a method")]
        [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1115:ParameterMustFollowComma",
            Justification = "Reviewed and tested")]
        [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1117:ParametersMustBeOnSameLineOrSeparateLines",
            Justification = "Reviewed and tested")]
        private bool IsRefsMountSupportedOSVersion(bool isWinPE, uint revision)
        {
            bool result = true;
            OSVersionInfoEx osVersionInfo = _win32.GetVersionEx().NativeVersionInfo;
            _logger.Info("Windows version: {0}.{1}.{2}.{3} (WinPE={4}, Type={5}, Edition='{6}')",
                            osVersionInfo.dwMajorVersion,
                            osVersionInfo.dwMinorVersion,
                            osVersionInfo.dwBuildNumber,
                            revision,
                            isWinPE,
                                osVersionInfo.wProductType == ProductType.VER_NT_WORKSTATION ? "Workstation" : "Server or Domain controller",
                            (osVersionInfo.wSuiteMask & VerSuiteEnterprise) == 0 ? "Enterprise" : "Not enterprise");
            if (osVersionInfo.dwMajorVersion == 10 && osVersionInfo.dwMinorVersion == 0)
            {
                if (isWinPE)
                {
                    // Both bounds are exclusive, so WinPE builds 16299 and 19041 themselves keep
                    // the true result.
                    if (osVersionInfo.dwBuildNumber > WinPERefsSupport33 && osVersionInfo.dwBuildNumber < WinPERefsSupport34)
                    {
                        result = false;
                    }
                }
                else if ((osVersionInfo.dwBuildNumber > MinRefs34Support && osVersionInfo.dwBuildNumber < MaxRefs34SupportForCheckUbr) ||
                         (osVersionInfo.wProductType == ProductType.VER_NT_WORKSTATION &&
                          ((osVersionInfo.wSuiteMask & VerSuiteEnterprise) != 0)))
                {
                    // Outside WinPE, builds after 17134 and before 17763 report no support, and so
                    // does a workstation whose suite mask has the enterprise bit set on any 10.0
                    // build.
                    result = false;
                }
                else if ((osVersionInfo.dwBuildNumber == MinRefs34Support && osVersionInfo.wProductType != ProductType.VER_NT_WORKSTATION ||
                          osVersionInfo.dwBuildNumber == MinRefs34Support && osVersionInfo.wProductType == ProductType.VER_NT_WORKSTATION &&
                            (osVersionInfo.wSuiteMask & VerSuiteEnterprise) == 0) &&
                    (revision < RefsSupportRevision))
                {
                    // This branch covers build 17134 exactly, for servers and for workstations
                    // without the enterprise bit, when the revision is below 652; workstations
                    // with the enterprise bit were already excluded by the branch above.
                    result = false;
                }
            }
            _logger.Info("ReFS Supported = {0}", result ? "YES" : "NO");
            return result;
        }
        #endregion Helper Methods
    }
}
