/*
 * Wraps one vSphere endpoint, either a standalone ESX/ESXi host or a vCenter server, behind
 * IEsxServer. Connect logs in, opens a PBM session when the endpoint is vCenter, and checks the
 * reported build. Refresh pulls the whole inventory into IEsxObjectsStorage with one
 * RetrieveProperties traversal from the root folder, and later changes arrive through
 * WaitForUpdates. That polling runs for every instance on one shared background task in the nested
 * WaitingForUpdatesContainer, which Refresh joins and StopUpdating leaves. VM creation,
 * reconfiguration, deletion and datastore searches start vSphere tasks and block in
 * WaitForTaskCompletion, which polls the task's info properties on a worker task. Connect must run
 * before Refresh, because the property filter depends on the version and vCenter flag set there.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Caching;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Services.Protocols;

using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Contracts.Virtualization.VSphereApi;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.Implementation.Virtualization.ESXi.Configuring;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.Common.NativeWrapper.Openssl;
using Replay.Logging;
using Replay.Localization.Base.Contracts;

using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// Instance state is filled in stages: the constructor creates the connections and empty
    /// collections, Connect sets Server, Port, the version fields and IsVcenter, and Refresh fills
    /// the object storage and HostSystems. Members that read VersionInfo, EsxServerVersion or
    /// ServerConfiguration assume Connect has already succeeded, and the inventory lookups only see
    /// what Refresh and the update stream have stored.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This is complex class. Need to refactor it later")]
    public sealed class EsxServer : IEsxServerInternal, IEsxServer, IDisposable
    {
        #region Constants

        /// <summary>
        /// AssertMinSupportedBuild rejects any server whose major version is above this value, so a
        /// 9.x server fails even when its build passes the minimum-build check.
        /// </summary>
        private const int EsxiLastTestedMajorVersion = 8;

        /// <summary>
        /// Grace period that WaitForTaskCompletion gives its polling task after the caller's wait
        /// is cancelled. It lets the loop send CancelTask and surface the cancellation before the
        /// method stops waiting.
        /// </summary>
        private const int MaxStopTimeoutOnShutdownInMs = 30000;

        #endregion

        #region Static Fields

        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes", Justification = "It is immutable and needs to be public")]
        public static readonly EsxServerVersionInfo MinSupportedEsxServerVersionForProtect = new EsxServerVersionInfo
        {
            MinSupportedVersion = new Version(5, 0, 0, 623860),
            MinSupportedBuildName = "ESXi 5.0.0 build-623860",
            ProductLine = EsxServerProductLine.Esxi
        };

        /// <summary>
        /// Each instance creates its own MemoryCache under this name; a shared name does not make
        /// separate MemoryCache instances share their entries.
        /// </summary>
        private const string ObjectCacheName = "EsxServer";

        #endregion

        #region Static Fileds

        /// <summary>
        /// One container serves every EsxServer instance in the process, so a single background
        /// task polls all registered servers for inventory changes. It is created once with the
        /// type and hooked to process exit so that the task is stopped then.
        /// </summary>
        private static readonly WaitingForUpdatesContainer _waitingForUpdatesContainer = InitializeWaitingForUpdatesContainer();

        /// <summary>
        /// Minimum host version for Windows 8 and Server 2012 guests.
        /// ValidateEsxiMinSupportedWindowsVersion compares the host version against
        /// MinSupportedVersion and puts MinSupportedBuildName in the error message.
        /// </summary>
        private static readonly EsxServerVersionInfo EsxiMinSupportedWindows8AndWindowsServer2012Version = new EsxServerVersionInfo
        {
            MinSupportedVersion = new Version(5, 0, 0, 821926),
            MinSupportedBuildName = "ESXi 5.0.0 build-821926",
            ProductLine = EsxServerProductLine.Esxi
        };

        /// <summary>
        /// Same check for Windows 8.1 and Server 2012 R2 guests. The threshold is a later build of
        /// the same 5.0.0 release.
        /// </summary>
        private static readonly EsxServerVersionInfo EsxiMinSupportedWindows81AndWindowsServer2012R2Version = new EsxServerVersionInfo
        {
            MinSupportedVersion = new Version(5, 0, 0, 914586),
            MinSupportedBuildName = "ESXi 5.0.0 build-914586",
            ProductLine = EsxServerProductLine.Esxi
        };

        /// <summary>
        /// Same check for Windows 10 and Server 2016 guests. For example, a host at 5.5.0.3000000
        /// fails because its revision is below 4179633, while any 6.x host passes.
        /// </summary>
        private static readonly EsxServerVersionInfo EsxiMinSupportedWindows10AndWindowsServer2016Version = new EsxServerVersionInfo
        {
            MinSupportedVersion = new Version(5, 5, 0, 4179633),
            MinSupportedBuildName = "ESXi 5.5.0 build-4179633",
            ProductLine = EsxServerProductLine.Esxi
        };

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Because this lock is static, at most one detach run can proceed at a time across every
        /// EsxServer instance in the process.
        /// </summary>
        private static readonly object _detachLock = new object();

        #endregion

        #region Fields

        private readonly IVimServiceFactory _vimServiceFactory;

        private readonly IEsxConnectionFactory _esxConnectionFactory;

        /// <summary>
        /// Added to the current time to get the absolute expiry of cached values. With the default
        /// zero TimeSpan, each entry's expiry is the moment it is stored.
        /// </summary>
        private readonly TimeSpan _agentMetadataUpdatePeriod;

        /// <summary>
        /// WaitForTaskCompletion uses this token whenever the caller passes CancellationToken.None,
        /// and GetUpdates checks it before each poll.
        /// </summary>
        private readonly CancellationToken _shutdownCancellationToken;

        /// <summary>
        /// Created in the constructor and set to null only by Dispose. IsConnected and GetUpdates
        /// treat null as disconnected.
        /// </summary>
        private IEsxConnection _esxConnection;

        /// <summary>
        /// PBM session used for storage profiles. Connect connects it only for vCenter endpoints,
        /// reusing the session cookies of the main connection.
        /// </summary>
        private IPbmConnection _pbmConnection;

        /// <summary>
        /// Keeps a reference back to this instance; ValidateLicense only forwards to it.
        /// </summary>
        private LicenseValidator _licenseValidator;

        /// <summary>
        /// Reference to the property filter that GetUpdates creates on the server. A null value
        /// means the next poll creates a new filter, and HandleUpdateException sets it back to null
        /// after a failure.
        /// </summary>
        private ManagedObjectReference _updateFilterSpec;

        /// <summary>
        /// Per-instance store behind SetCachedValue, GetCachedValue, RemoveCachedValue and
        /// IsCacheContains. Entries expire according to GetCacheItemPolicy, and Dispose disposes
        /// the store and sets it to null.
        /// </summary>
        private MemoryCache _memoryCache;

        /// <summary>
        /// Version token passed to WaitForUpdates. An empty value asks for changes from scratch,
        /// and each returned UpdateSet replaces it so that the next call gets only newer changes.
        /// </summary>
        private string _updateVersion = string.Empty;

        /// <summary>
        /// Set by StopUpdating and never cleared in this class. The update container skips a
        /// stopped server and then drops it, even if Refresh registers the server again.
        /// </summary>
        private bool _stopped = false;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Reads the connection configuration once and builds both connections for the
        /// "ServiceInstance" root; the login happens in Connect. The default
        /// agentMetadataUpdatePeriod of zero flows into the cache expiry.
        /// </summary>
        public EsxServer(
            IVimServiceFactory vimServiceFactory,
            IEsxConnectionFactory esxConnectionFactory,
            IEsxObjectsStorage esxObjectsStorage,
            CancellationToken shutdownCancellationToken,
            IPbmConnectionFactory pbmConnectionFactory,
            IEsxConnectionConfigurationService esxConnectionConfigurationService,
            TimeSpan agentMetadataUpdatePeriod = new TimeSpan())
        {
            EsxConnectionConfiguration esxConnectionConfiguration = esxConnectionConfigurationService.ReadConfiguration();

            _vimServiceFactory = vimServiceFactory;
            _esxConnectionFactory = esxConnectionFactory;
            _esxConnection = _esxConnectionFactory.Create(_vimServiceFactory, "ServiceInstance", esxConnectionConfiguration);
            _pbmConnection = pbmConnectionFactory.Create("ServiceInstance");

            ObjectsStorage = esxObjectsStorage;
            ServerConfiguration = new EsxServerConfiguration();

            _agentMetadataUpdatePeriod = agentMetadataUpdatePeriod;
            _memoryCache = new MemoryCache(ObjectCacheName);

            _shutdownCancellationToken = shutdownCancellationToken;
            HostSystems = new Collection<HostSystemInfo>();
            // The validator receives this instance, so it can call back into the server when
            // ValidateLicense forwards to it.
            _licenseValidator = new LicenseValidator(this);
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Raised from AddEsxObject only when storage accepts a new object, both during Refresh and
        /// for enter updates. For updates, the handlers run on the shared polling task.
        /// </summary>
        public event EventHandler<EsxObjectEventArgs> EsxObjectAdded;

        /// <summary>
        /// Raised for every modify update after its property changes are applied. The object in the
        /// args is null when the changed id was not in storage.
        /// </summary>
        public event EventHandler<EsxObjectEventArgs> EsxObjectUpdated;

        #endregion

        #region Public Properties

        public IEsxConnection Connection => _esxConnection;

        public Version EsxServerVersion { get; private set; }

        public EsxServerVersionInfo VersionInfo { get; set; }

        public string Server { get; private set; }

        public int Port { get; private set; }

        public string SslThumbprint { get; private set; }

        public ICollection<HostSystemInfo> HostSystems { get; }

        public HostNetworkInfo ServerNetworkInfo
        {
            get
            {
                // Reads config.network live from the first stored host. First throws
                // InvalidOperationException when storage holds no hosts, for example before
                // Refresh.
                EsxHostSystem hostSystem = ObjectsStorage.HostSystems.Values.First();
                return (HostNetworkInfo)GetDynamicProperty(hostSystem.Mor, "config.network");
            }
        }

        public EsxServerConfiguration ServerConfiguration { get; private set; }

        public IEsxObjectsDictionary<EsxObjectBase> AllObjects => ObjectsStorage.AllObjects;

        public IEnumerable<IEsxDatacenter> Datacenters
        {
            get
            {
                // An empty datacenter set is treated as an error rather than an empty result. As a
                // result, FindVM, ValidateEsxVirtualMachineLocation, GetSummary and the other
                // callers throw before Refresh has filled storage.
                if (!ObjectsStorage.Datacenters.Any())
                {
                    throw new InvalidOperationException(VirtualizationLocalization.UnableToRetrieveDatacenters);
                }

                return ObjectsStorage.Datacenters.Values;
            }
        }

        public IEnumerable<IEsxVirtualMachine> VirtualMachines => ObjectsStorage.VirtualMachines.Values;

        public IEnumerable<EsxComputeResource> ComputeResources => ObjectsStorage.ComputeResources.Values;

        public IEnumerable<IEsxResourcePool> ResourcePools => ObjectsStorage.ResourcePools.Values;

        public IEnumerable<IEsxDatastore> Datastores => ObjectsStorage.Datastores.Values;

        public IEnumerable<IEsxVirtualApp> VirtualApps => ObjectsStorage.VirtualApps.Values;

        /// <summary>
        /// False once Dispose has set the connection to null; otherwise the connection's own state.
        /// </summary>
        public bool IsConnected => _esxConnection != null ? _esxConnection.IsConnected : false;

        public IPbmConnection PbmConnection => _pbmConnection;

        public bool IsPbmConnected => _pbmConnection.IsConnected;

        /// <summary>
        /// Comes from the about info, so it is valid only after Connect. UpdateServerConfiguration
        /// derives the vCenter ServerId from the same value.
        /// </summary>
        public string ServerUuid => Connection.ServiceContent.about.instanceUuid;

        /// <summary>
        /// Storage policy support is tied to vCenter endpoints, so standalone hosts report false.
        /// </summary>
        public bool IsPbmSupported => ServerConfiguration.IsVcenter;

        public PbmStorageProfileCollection StorageProfiles
        {
            get
            {
                // For standalone hosts or a disconnected PBM session, this returns an empty
                // collection instead of throwing, which lets GetSummary work in both cases.
                if (!IsPbmSupported || !PbmConnection.IsConnected)
                {
                    return new PbmStorageProfileCollection();
                }

                PbmStorageProfileCollection profiles = PbmConnection.StorageProfiles;
                // Each read sends one compatible-datastore query per profile, in parallel, and
                // appends the results to that profile's CompatibleDatastores.
                Parallel.ForEach(profiles, p => p.CompatibleDatastores.AddRange(PbmConnection.GetCompatibleDataStoreIds(p.Id)));
                return profiles;
            }
        }
        
        public bool Stopped
        {
            get
            {
                return _stopped;
            }
        }
        #endregion

        #region Properties

        private IEsxObjectsStorage ObjectsStorage { get; set; }

        /// <summary>
        /// A folder with a blank ParentFolderId is a root. GetFoldersSummary starts from these
        /// folders.
        /// </summary>
        private IEnumerable<EsxFolder> RootFolders => ObjectsStorage.Folders.Values.Where(f => string.IsNullOrWhiteSpace(f.ParentFolderId));

        #endregion

        #region Getters and Setters

        public EsxServerInfo GetInfo(string server, int port = -1)
        {
            string url = port > -1
                    ? string.Format(CultureInfo.InvariantCulture, "https://{0}:{1}/sdk/", server, port)
                    : string.Format(CultureInfo.InvariantCulture, "https://{0}/sdk/", server);

            AboutInfo aboutInfo;

            try
            {
                aboutInfo = _esxConnection.GetInfo(url);
            }
            catch (Exception exception)
            {
                // Any exception from the about query is wrapped with the URL, so callers of
                // GetInfo only have to handle VcenterException.
                throw new VcenterException(
                    SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.EsxiConnectionGenericErrorMessage, url),
                    exception);
            }

            EsxHostType hostType = EsxHostType.Unknown;
            // apiType is checked first for vCenter. Otherwise productLineId maps "esx" to Esx and
            // "embeddedEsx" to Esxi, and any other value stays Unknown.
            if (aboutInfo.apiType == "VirtualCenter")
            {
                hostType = EsxHostType.Vcenter;
            }
            else
            {
                switch (aboutInfo.productLineId)
                {
                    case "esx":
                        hostType = EsxHostType.Esx;
                        break;

                    case "embeddedEsx":
                        hostType = EsxHostType.Esxi;
                        break;
                }
            }

            // Version joins the version string and the build number, so "7.0.3" and "19193900"
            // become 7.0.3.19193900 and the build ends up in Revision.
            return new EsxServerInfo
            {
                Version = Version.Parse(string.Join(".", aboutInfo.version, aboutInfo.build)),
                HostType = hostType,
                Name = aboutInfo.name
            };
        }

        #endregion

        #region Other Accessible Methods

        public void Connect(string server, int port, string userName, string password)
        {
            // Unlike GetInfo, the login URL has no /sdk/ suffix, but the same port rule applies.
            string url = port > -1
                             ? string.Format(CultureInfo.InvariantCulture, "https://{0}:{1}", server, port)
                             : string.Format(CultureInfo.InvariantCulture, "https://{0}", server);
            try
            {
                // Server and Port are assigned only after the login succeeds and before
                // LoadEsxSslThumbprint, which reads them. They stay set if a later step throws.
                _esxConnection.Connect(url, userName, password);
                Server = server;
                Port = port;
                SslThumbprint = LoadEsxSslThumbprint();
                // Uses the same version-plus-build format as GetInfo.
                // CreateVirtualMachineProperties and AssertMinSupportedBuild read this value
                // later.
                EsxServerVersion = Version.Parse(string.Join(".", _esxConnection.ServiceContent.about.version, _esxConnection.ServiceContent.about.build));
                // IsVcenter must be set here before Refresh, because GetPropertyFilterSpec and
                // CreateHostSystemProperties choose their paths from it.
                ServerConfiguration.IsVcenter = _esxConnection.ServiceContent.about.apiType == "VirtualCenter";

                if (ServerConfiguration.IsVcenter)
                {
                    // The PBM session reuses the vSphere session cookies. The subscribed handler
                    // lets it react whenever the main connection raises ConnectionRefreshed.
                    PbmConnection.Connect(url, _esxConnection.Cookies);
                    _esxConnection.ConnectionRefreshed += PbmConnection.HandleEsxConnectionRefreshed;
                }

                EsxServerProductLine productLine = GetProductLine();

                // ParseServerVersion supplies the minimum build, and the server's full name is
                // then stored for display. AssertMinSupportedBuild throws VcenterException, which
                // the first catch passes through unchanged.
                VersionInfo = ParseServerVersion(EsxServerVersion, productLine);
                VersionInfo.DisplayName = _esxConnection.ServiceContent.about.fullName;
                AssertMinSupportedBuild(VersionInfo);
            }
            catch (VcenterException)
            {
                // VcenterException from the version checks keeps its own message.
                throw;
            }
            catch (WebException exception)
            {
                // Network-level failures get the generic connection message with the URL.
                throw new VcenterException(
                    SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.EsxiConnectionGenericErrorMessage, url),
                    exception);
            }
            catch (Exception exception)
            {
                // Any other failure, such as a FormatException from parsing the build, is wrapped
                // with its own message.
                throw new VcenterException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.ErrorConnectingToVirtualCenterServer, exception.Message), exception);
            }
        }

        /// <summary>
        /// Both Query overloads hand the call to the connection, which owns the VimService. The
        /// vSphere calls in this class go through them.
        /// </summary>
        public void Query(Action<VimService> serviceAction)
        {
            Connection.Query(serviceAction);
        }

        public T Query<T>(Func<VimService, T> serviceAction)
        {
            return Connection.Query(serviceAction);
        }

        public void Refresh()
        {
            // _esxConnection is set in the constructor, so this guard only catches a disposed
            // instance. Connect must still have run, because the property filter reads
            // EsxServerVersion and ServerConfiguration.IsVcenter.
            if (_esxConnection == null)
            {
                throw new InvalidOperationException(VirtualizationLocalization.CannotRefreshBeforeBeingConnectes);
            }

            try
            {
                // The full inventory is fetched before storage is touched, so a failed retrieval
                // leaves the previous contents in place.
                IEnumerable<ObjectContent> objectContents = RetrieveEsxObjectContents();
                RebuildEsxObjectsTree(objectContents);
            }
            catch (Exception exception)
            {
                // Any failure in retrieval or rebuild becomes one VcenterException, and the server
                // is then not registered for updates.
                throw new VcenterException(VirtualizationLocalization.ErrorRefreshingDataFromServer, exception);
            }

            // This is reached only after a successful rebuild. A later Refresh registers a fresh
            // entry, and it replaces the earlier entry for the same Server name when the container
            // merges pending entries.
            _waitingForUpdatesContainer.RegisterServer(this);
        }

        /// <summary>
        /// Disposal errors are logged, not thrown. Both fields are set to null, so IsConnected
        /// turns false and GetUpdates returns early for this instance. The instance stays
        /// registered with the update container until StopUpdating.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Dispose method should not throw exceptions.")]
        public void Dispose()
        {
            if (_esxConnection != null)
            {
                try
                {
                    _esxConnection.Dispose();
                }
                catch (Exception exception)
                {
                    _logger.ErrorException(exception, "Failed to dispose ESX connection to server {0}.", Server);
                }

                _esxConnection = null;
            }

            if (_memoryCache != null)
            {
                _memoryCache.Dispose();
                _memoryCache = null;
            }
        }
        #endregion

        #region Implementation of IEsxServer

        /// <summary>
        /// Both creation entry points share CreateVirtualMachineInternal and differ only in the
        /// isVirtualAppliance flag passed to the spec builder.
        /// </summary>
        public IEsxVirtualMachine CreateVM(EsxVirtualMachineLocation location, VirtualMachineParameters parameters, CancellationToken cancellationToken)
        {
            return CreateVirtualMachineInternal(location, parameters, cancellationToken, false);
        }

        public IEsxVirtualMachine CreateVMForVirtualAppliance(EsxVirtualMachineLocation location, VirtualMachineParameters parameters, CancellationToken cancellationToken)
        {           
            return CreateVirtualMachineInternal(location, parameters, cancellationToken, true);
        }

        public void ValidateEsxVirtualMachineLocation(EsxVirtualMachineLocation location)
        {
            // Checks run in a fixed order and the first failure throws: datacenter, compute
            // resource within it, resource pool and datastore within that compute resource,
            // storage profile, then datastore accessibility.
            IEsxDatacenter dc = Datacenters.FirstOrDefault(x => x.Id == location.DatacenterId);
            if (dc == null)
            {
                throw new VcenterException(VirtualizationLocalization.CouldNotFindDatacenter);
            }

            IEsxComputeResource cr = dc.ComputeResources.FirstOrDefault(x => x.Id == location.ComputeResourceId);
            if (cr == null)
            {
                throw new VcenterException(VirtualizationLocalization.CouldNotFindComputeResource);
            }

            IEsxResourcePool rp = cr.ResourcePools.FirstOrDefault(x => x.Id == location.ResourcePoolId);
            if (rp == null)
            {
                throw new VcenterException(VirtualizationLocalization.CouldNotFindResourcePool);
            }

            // The datastore must belong to the chosen compute resource; being in the same
            // datacenter is not enough.
            IEsxDatastore ds = cr.Datastores.FirstOrDefault(x => x.Id == location.DatastoreId);
            if (ds == null)
            {
                throw new VcenterException(VirtualizationLocalization.CouldNotFindDatastore);
            }

            string storageProfileId = location.StorageProfileId;
            // The profile lookup reads StorageProfiles, which queries PBM. A non-vCenter server
            // yields an empty list, so any profile id given there fails here.
            if (!storageProfileId.IsNullOrEmpty() &&
                !StorageProfiles.Any(profile => profile.Id == storageProfileId))
            {
                throw new VcenterException(VirtualizationLocalization.CouldNotFindStorageProfile);
            }

            if (!ds.IsAccessible)
            {
                throw new VcenterException(VirtualizationLocalization.ESXiHostIsNotAvailable);
            }
        }

        public IEsxVirtualMachine UpdateVM(IEsxVirtualMachine machine, VirtualMachineParameters parameters, CancellationToken cancellationToken)
        {
            // CreateDeltaSpec builds a reconfigure spec from the machine's current configuration
            // and the requested parameters. The reconfigure task is awaited before any rename
            // starts.
            ManagedObjectReference reconfigTask = Query(service => service.ReconfigVM_Task(machine.Mor,
                    machine.Configuration.CreateDeltaSpec(machine.ComputeResource, machine.Location, parameters)));
            WaitForTaskCompletion(reconfigTask, null, cancellationToken);

            // Renaming is a separate task and runs only when a name is given. The method returns
            // the same instance it was passed, not one reread from the server.
            if (!string.IsNullOrEmpty(parameters.Name))
            {
                ManagedObjectReference renameTask = Query(service => service.Rename_Task(machine.Mor, parameters.Name));
                WaitForTaskCompletion(renameTask, null, cancellationToken);
            }
            return machine;
        }

        public void DeleteVM(IEsxVirtualMachine machine, CancellationToken cancellationToken)
        {
            // This does not touch ObjectsStorage; the stored entry goes away only when a leave
            // update for the machine arrives.
            ManagedObjectReference deleteTask = Query(service => service.Destroy_Task(machine.Mor));
            WaitForTaskCompletion(deleteTask, null, cancellationToken);
        }

        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity",
            Justification = "It's ok")]
        public IEsxVirtualMachine FindVM(EsxVirtualMachineLocation location, bool searchInAllResourcePools = true)
        {
            // A missing datacenter or compute resource returns null rather than throwing, but an
            // empty inventory still throws from Datacenters.
            IEsxDatacenter dc = Datacenters.FirstOrDefault(x => x.Id == location.DatacenterId);
            if (dc == null)
            {
                return null;
            }

            IEsxComputeResource cr = dc.ComputeResources.FirstOrDefault(x => x.Id == location.ComputeResourceId);
            if (cr == null)
            {
                return null;
            }

            // With searchInAllResourcePools, the name search covers every pool of the compute
            // resource. Otherwise it covers only the given pool and also requires the datastore to
            // match.
            Func<IEsxVirtualMachine> findVmByName = () =>
            {
                return searchInAllResourcePools
                           ? cr.ResourcePools.SelectMany(x => x.VirtualMachines).FirstOrDefault(x => x.Name == location.Name)
                           : cr.ResourcePools.Where(p => p.Id == location.ResourcePoolId)
                               .SelectMany(x => x.VirtualMachines)
                               .FirstOrDefault(x => x.Location.DatastoreId == location.DatastoreId && x.Name == location.Name);
            };

            IEsxVirtualMachine result;
            // A UUID, when given, is tried first with the same pool scope. A miss falls back to
            // the name search, so with Uuid "u1" absent and a machine named "web", the "web"
            // machine is returned.
            if (!string.IsNullOrEmpty(location.Uuid))
            {
                result = searchInAllResourcePools
                             ? cr.ResourcePools.SelectMany(x => x.VirtualMachines).FirstOrDefault(x => x.Uuid == location.Uuid)
                             : cr.ResourcePools.Where(p => p.Id == location.ResourcePoolId)
                                 .SelectMany(x => x.VirtualMachines)
                                 .FirstOrDefault(y => y.Uuid == location.Uuid);
                if (result == null)
                {
                    result = findVmByName();
                }
            }
            else
            {
                result = findVmByName();
            }

            if (result == null)
            {
                _logger.Warn("Cannot find virtual machine with UUID '{0}' and name '{1}'. Resource pool ID: {2}. Searched in all resource pools: {3}", 
                    location.Uuid, location.Name, location.ResourcePoolId, searchInAllResourcePools);
            }
            return result;
        }

        public IEnumerable<EsxVirtualMachineSummary> GetVirtualMachineSummaries(ICollection<string> parentIds, bool isAvailableOnly)
        {
            // With parentIds null, every VM passes. Otherwise a VM passes when an object that
            // WhereIds selects for parentIds is its ancestor according to IsDescendantOf, or when
            // its own id is in parentIds.
            IEnumerable<EsxVirtualMachine> result = ObjectsStorage.VirtualMachines.Values.Where(
                vm =>
                    !(
                        parentIds != null && !AllObjects.WhereIds(parentIds).Any(vm.IsDescendantOf)
                     )
                    || parentIds.Contains(vm.Id)
                 );

            // Invisible machines (see IsInvisibleVirtualMachine) are dropped before summarising.
            // The sequence is lazy and is evaluated when the caller enumerates it.
            IEnumerable<EsxVirtualMachineSummary> esxVirtualMachineSummaries = result.Where(vm => !IsInvisibleVirtualMachine(vm)).Select(vm => vm.GetSummary(false));

            if (isAvailableOnly)
            {
                // "Available" means both connected and powered on according to the summary.
                esxVirtualMachineSummaries = esxVirtualMachineSummaries.Where(s => s.IsConnected && s.IsPoweredOn);
            }

            return esxVirtualMachineSummaries;
        }

        public bool VMExists(EsxVirtualMachineLocation location)
        {
            // Uses the defaults of FindVM: UUID first, then name, across all pools of the compute
            // resource.
            return FindVM(location) != null;
        }

        public IEsxHostSystem FindHostSystem(string hostNameOrAddress)
        {
            if (string.IsNullOrEmpty(hostNameOrAddress))
            {
                return null;
            }

            IPAddress hostIpAddress;
            // A literal IP address is matched only against host addresses, never against host
            // names.
            if (IPAddress.TryParse(hostNameOrAddress, out hostIpAddress))
            {
                return FindHostSystemByAddress(new[] { hostIpAddress });
            }

            // Names match either HostName or FullyQualifiedDomainName, ignoring case.
            EsxHostSystem foundHost = FindHostSystemByName(hostNameOrAddress);
            if (foundHost != null)
            {
                return foundHost;
            }

            try
            {
                // DNS is consulted only after the name match fails. Any resolved address that
                // equals a host's IPv4 address or one of its IPv6 addresses selects that host.
                IPAddress[] resolvedHostIpAddresses = Dns.GetHostAddresses(hostNameOrAddress);
                return FindHostSystemByAddress(resolvedHostIpAddresses);
            }
            catch (SocketException exception)
            {
                // An unresolvable name gives null; other exception types propagate.
                _logger.ErrorException(exception, "Failed to get host's IP address by resolving its hostname");
                return null;
            }
        }

        public IEsxFolder FindFolderForDatacenter(string datacenterId, string path, bool searchById = false)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            // SingleOrDefault throws InvalidOperationException if two stored datacenters have this
            // id.
            IEsxDatacenter dc = Datacenters.SingleOrDefault(x => x.Id == datacenterId);
            if (dc == null || dc.VmFolder == null)
            {
                return null;
            }

            // The path is split on both directory separator characters with empty parts removed,
            // so "Prod/Web" and "\Prod\Web\" both give ["Prod", "Web"].
            string[] split = path.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length == 0)
            {
                return null;
            }

            IEsxFolder folder = dc.VmFolder;
            foreach (string subfolder in split)
            {
                // Each segment must match exactly one child of the current folder, ignoring case,
                // by Id when searchById is set and otherwise by Name. A missing segment ends the
                // walk with null, and two matching siblings make SingleOrDefault throw.
                folder =
                    folder.Folders.SingleOrDefault(
                        f =>
                        searchById
                            ? string.Equals(f.Id, subfolder, StringComparison.OrdinalIgnoreCase)
                            : string.Equals(f.Name, subfolder, StringComparison.OrdinalIgnoreCase));
                if (folder == null)
                {
                    break;
                }
            }

            return folder;
        }

        public ObjectContent[] GetObjectProperties(ManagedObjectReference collector, ManagedObjectReference objRef, string[] properties)
        {
            if (objRef == null)
            {
                throw new VcenterException(VirtualizationLocalization.InvalidArgumentNoObjectRefSpecified);
            }

            // A null collector falls back to the connection's default property collector.
            ManagedObjectReference usecoll = collector ?? _esxConnection.PropCol;

            var spec = new PropertyFilterSpec
            {
                propSet = new[]
                {
                    new PropertySpec()
                },
            };

            // A null or empty property list requests all properties of the object. allSpecified is
            // set so that the serializer actually sends the all flag.
            spec.propSet[0].all = properties == null || properties.Length == 0;
            spec.propSet[0].allSpecified = true;
            spec.propSet[0].type = objRef.type;
            spec.propSet[0].pathSet = properties;
            spec.objectSet = new[] 
            { 
                new ObjectSpec()
             };
            // The spec targets only this one object, with skip false and no traversal, so at most
            // its own content comes back.
            spec.objectSet[0].obj = objRef;
            spec.objectSet[0].skip = false;

            return Query(service => service.RetrieveProperties(usecoll, new[] { spec }));
        }

        public object GetDynamicProperty(ManagedObjectReference morRef, string propertyName)
        {
            ObjectContent[] objContent = GetObjectProperties(null, morRef, new[] { propertyName });
            object propertyValue = null;
            if (objContent != null)
            {
                // Only the first returned object and its first property are read. The result is
                // null when the server returns no property set.
                DynamicProperty[] dynamicProperty = objContent[0]
                    .propSet;
                if (dynamicProperty != null)
                {
                    object dynamicPropertyVal = dynamicProperty[0].val;
                    propertyValue = dynamicPropertyVal;
                }
            }

            return propertyValue;
        }

        public void WaitForRunningTasks(ManagedObjectReference entityReference, CancellationToken cancellationToken)
        {
            // Reads the TaskManager's recentTask list, asking only for each task's entity and
            // state.
            PropertyFilterSpec[] pfs = CreatePropertyFilterForRecentTasks(Connection.ServiceContent.taskManager);
            ObjectContent[] tasksContents = Query(service => service.RetrieveProperties(Connection.PropCol, pfs));

            foreach (ObjectContent objectContent in tasksContents)
            {
                TaskInfoState state = ParsePropertyOrDefault<TaskInfoState>(objectContent, "info.state");
                ManagedObjectReference entity = ParsePropertyOrDefault<ManagedObjectReference>(objectContent, "info.entity");

                // Only the entity's Value is compared. Each running or queued task on that entity
                // is awaited in turn with the caller's token, and tasks that start after the list
                // was read are not seen.
                if (entity !=  null && entity.Value == entityReference.Value && (state == TaskInfoState.running || state == TaskInfoState.queued))
                {
                    WaitForTaskCompletion(objectContent.obj, null, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Overload without a token. Passing CancellationToken.None makes the main overload use the
        /// shutdown token instead.
        /// </summary>
        public void WaitForTaskCompletion(ManagedObjectReference task, Action<int, int> callback = null)
        {
            WaitForTaskCompletion(task, callback, CancellationToken.None);
        }

        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity",
            Justification = "I replaced property with method. Don't want to introduce new issues by refactoring bore release.")]
        public void WaitForTaskCompletion(ManagedObjectReference task, Action<int, int> callback, CancellationToken cancellationToken)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }


            // A caller token equal to CancellationToken.None is replaced by the shutdown token, so
            // even waits without a token end when the service shuts down.
            CancellationToken jobOrShutdownCancellationToken = cancellationToken == CancellationToken.None ? _shutdownCancellationToken : cancellationToken;

            // Polling runs on a thread-pool task. The caller's wait below can then be cancelled
            // while the loop itself decides whether to cancel the remote task.
            Task vSphereTask = Task.Run(() =>
            {
                // Progress is requested only when there is a callback, and cancelable only when
                // the effective token is not None.
                var properties = GetPropertiesForTask(callback, jobOrShutdownCancellationToken);

                // The display name takes two extra property reads, done once before polling
                // starts.
                var taskDisplayName = GetTaskDisplayName(task);

                TaskInfoState state = TaskInfoState.running;
                LocalizedMethodFault error = null;
                string taskName = "Unknown";
                int progress = 0;
                bool cancelable = false;

                // Each pass is one RetrieveProperties round trip. The loop ends once the state is
                // neither running nor queued.
                do
                {
                    var objectContents = GetObjectProperties(null, task, properties);

                    // An empty result or an empty property set means the task object could not be
                    // read, and this is treated as a failure rather than retried.
                    if (objectContents.Length == 0 || objectContents[0].propSet.Length == 0)
                    {
                        throw new VcenterException(VirtualizationLocalization.UnableToRetrieveStateAndErrorPropForTaskObject);
                    }

                    foreach (ObjectContent objContent in objectContents)
                    {
                        DynamicProperty[] dynamicProperties = objContent.propSet;

                        foreach (DynamicProperty dynamicProperty in dynamicProperties)
                        {
                            if (dynamicProperty.name.Equals("info.state"))
                            {
                                // The casts rely on the server's types: state as TaskInfoState,
                                // progress as int and cancelable as bool.
                                state = (TaskInfoState)dynamicProperty.val; 
                            }
                            else if (dynamicProperty.name.Equals("info.error"))
                            {
                                error = dynamicProperty.val as LocalizedMethodFault;
                            }
                            else if (dynamicProperty.name.Equals("info.name"))
                            {
                                taskName = dynamicProperty.val as string;
                            }
                            else if (dynamicProperty.name.Equals("info.progress"))
                            {
                                progress = (int)dynamicProperty.val;
                            }
                            else if (dynamicProperty.name.Equals("info.cancelable"))
                            {
                                cancelable = (bool)dynamicProperty.val;
                            }
                        }
                    }

                    // An error state must carry info.error; otherwise this throws before the error
                    // branch after the loop.
                    if (state == TaskInfoState.error && error == null)
                    {
                        throw new VcenterException(VirtualizationLocalization.IncorrectAttemptToAccessTaskErrorInfo);
                    }

                    // Cancellation is acted on only for cancelable tasks: CancelTask is sent and
                    // the loop ends with OperationCanceledException. A task that is not cancelable
                    // is polled to completion despite the token.
                    if (cancelable && jobOrShutdownCancellationToken.CanBeCanceled && jobOrShutdownCancellationToken.IsCancellationRequested)
                    {
                        Query(service => service.CancelTask(task));
                        throw new OperationCanceledException(jobOrShutdownCancellationToken);
                    }

                    if (callback != null)
                    {
                        // The callback receives progress out of 100, for example (40, 100) at 40
                        // percent.
                        callback(progress, 100);
                    }
                }
                while (state == TaskInfoState.running || state == TaskInfoState.queued);

                // Messages prefer the localized method label from GetTaskDisplayName and fall back
                // to info.name.
                string nameForException = !string.IsNullOrEmpty(taskDisplayName) ? taskDisplayName : taskName;
                
                // An error state becomes EsxRemoteException carrying the server fault. Any other
                // final state except success becomes VcenterException.
                if (state == TaskInfoState.error)
                {
                    string message = error == null ? "unknown" : error.localizedMessage;
                    MethodFault faultReason = error == null ? null : error.fault;
                    _logger.Error("Esx remote task '{0}' has failed: {1}", taskName, message);
                    throw new EsxRemoteException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.CurrentTaskFailedCauseOfReason, nameForException, message), faultReason);
                }

                if (state != TaskInfoState.success)
                {
                    _logger.Error("Esx remote task '{0}' is in unexpected state: {1}", taskName, state);
                    throw new VcenterException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.TaskIsInAnUnexpectedState, nameForException));
                }
            });
           
            try
            {
                // If the token is already cancelled, the method returns at once without waiting or
                // throwing, and the polling task carries on by itself.
                if (!jobOrShutdownCancellationToken.IsCancellationRequested)  
                {
                    try
                    {
                        // Wait(token) throws OperationCanceledException when the token fires, and
                        // AggregateException when the polling task fails.
                        vSphereTask.Wait(jobOrShutdownCancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                         if (jobOrShutdownCancellationToken.IsCancellationRequested)
                         {
                             // After cancellation the method waits up to
                             // MaxStopTimeoutOnShutdownInMs. If the loop cancelled a cancelable
                             // task, its OperationCanceledException arrives wrapped in
                             // AggregateException and is unwrapped below. Past the timeout the
                             // method returns with no exception.
                             vSphereTask.Wait(MaxStopTimeoutOnShutdownInMs);
                         }                    
                    }
                }
            }
            catch (AggregateException aggregationException)
            {
                // The first inner exception is rethrown, so callers catch VcenterException,
                // EsxRemoteException or OperationCanceledException directly instead of
                // AggregateException.
                if (aggregationException.InnerException != null)
                {
                    throw aggregationException.InnerException;
                }

                throw;
            }
        }

        public void AnswerQuestion(ManagedObjectReference virtualMachine, string questionId, string answer)
        {
            // questionId and answer are passed to AnswerVM unchanged and nothing waits for a
            // result.
            Query(service => service.AnswerVM(virtualMachine, questionId, answer));
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Not a property")]
        public EsxServerFoldersSummary GetFoldersSummary()
        {
            // VersionInfo must already be set by Connect. Each root folder contributes its own
            // summary.
            var foldersSummary = new EsxServerFoldersSummary
            {
                Server = Server,
                Port = Port,
                DisplayName = VersionInfo.DisplayName
            };

            foreach (var folder in RootFolders)
            {
                foldersSummary.Folders.Add(folder.GetSummary());
            }

            return foldersSummary;
        }

        public EsxServerSummary GetSummary()
        {
            var processors = new ProcessorCollection();

            // One Processor entry is created per CPU package, with cores and threads divided
            // evenly by integer division. For example, 16 cores and 32 threads over 2 packages
            // give 8 cores and 16 threads per entry, and an hz value of 2,400,000,000 becomes a
            // ClockSpeed of 2400.
            foreach (HostSystemInfo hostSystem in HostSystems)
            {
                foreach (HostCpuPackage package in hostSystem.HostCpuPackages)
                {
                    processors.Add(new Processor
                    {
                        Architecture = ProcessorArchitecture.X86,
                        NumberOfCores = (ushort)(hostSystem.ServerCpuInfo.numCpuCores / hostSystem.HostCpuPackages.Length),
                        NumberOfThreads = hostSystem.ServerCpuInfo.numCpuThreads / hostSystem.HostCpuPackages.Length,
                        ClockSpeed = package.hz
                                        / 1000
                                        / 1000,
                        Description = package.description
                    });
                }
            }

            // ServerId and RealServerId both come from ServerConfiguration.ServerId. Reading
            // StorageProfiles here sends the per-profile PBM queries.
            var result = new EsxServerSummary
            {
                Server = Server,
                ServerId = ServerConfiguration.ServerId,
                RealServerId = ServerConfiguration.ServerId,
                Port = Port,
                DisplayName = VersionInfo.DisplayName,
                IsVcenter = ServerConfiguration.IsVcenter,
                ManagementServerAddress = ServerConfiguration.ManagementServerAddress,
                Processors = processors,
                StorageProfiles = StorageProfiles,
                IsPbmSupported = IsPbmSupported,
                IsPbmConnected = IsPbmConnected
            };

            // Datacenters throws on an empty inventory, so GetSummary fails before Refresh.
            foreach (var datacenter in Datacenters)
            {
                result.Datacenters.Add(datacenter.GetSummary());
            }

            return result;
        }

        public IEnumerable<IEsxObject> GetEsxObjectChildren(string parentObjectId, InventoryViewKind viewKind)
        {
            // A blank parent means the top level, which is the datacenters sorted by name.
            if (string.IsNullOrWhiteSpace(parentObjectId))
            {
                return ObjectsStorage.Datacenters.Values.OrderBy(x => x.Name);
            }

            // An unknown parent id gives an empty result rather than an error.
            if (!ObjectsStorage.AllObjects.ContainsKey(parentObjectId))
            {
                return Enumerable.Empty<EsxObjectBase>();
            }

            IEnumerable<IEsxObject> esxObjects = ObjectsStorage.AllObjects[parentObjectId].GetChildren(viewKind);
            // Invisible VMs are hidden, and the remaining children are sorted by object type
            // first, then by name.
            IEnumerable<IEsxObject> result =
                esxObjects.Where(child => !IsInvisibleVirtualMachine(child))
                          .OrderBy(x => x.EsxType)
                          .ThenBy(x => x.Name);

            return result;
        }

        public Uri GetEsxObjectUri(IEsxObject esxObject)
        {
            if (esxObject == null)
            {
                return null;
            }

            var virtualMachine = esxObject as EsxVirtualMachine;
            if (virtualMachine != null)
            {
                // VMs use the location URI from their own short summary instead of the generic
                // form below.
                return virtualMachine.GetShortSummary().Location.Uri;
            }

            string url = Port > -1
                             ? string.Format(CultureInfo.InvariantCulture, "https://{0}:{1}/{2}", Server, Port, esxObject.Id)
                             : string.Format(CultureInfo.InvariantCulture, "https://{0}/{1}", Server, esxObject.Id);
            return new Uri(url);
        }

        public void SetCachedValue(string key, object value)
        {
            // Set replaces any existing value under the key, and the policy restarts its expiry
            // from now.
            CacheItemPolicy policy = GetCacheItemPolicy();
            _memoryCache.Set(key, value, policy);
        }

        public object GetCachedValue(string key)
        {
            return _memoryCache.Get(key);
        }

        public void RemoveCachedValue(string key)
        {
            _memoryCache.Remove(key);
        }

        public bool IsCacheContains(string key)
        {
            return _memoryCache.Contains(key);
        }

        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1506:AvoidExcessiveClassCoupling",
            Justification = "I replaced property with method. Don't want to introduce new issues by refactoring bore release.")]
        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity",
            Justification = "It's Ok")]
        public void DetachRemainingVirtualDisksFromCurrentVirtualMachine(CancellationToken cancellationToken)
        {
            lock (_detachLock)
            {
                // The whole run happens under the static lock, including the snapshot removal and
                // the detach tasks.
                _logger.Info("Starting detach remaining virtual disks from Core VM...");

                string coreIp = NetworkHelper.GetLocalIPStatic();
                // The VM is found by this machine's local IP through the search index, with the
                // last argument asking for virtual machines rather than hosts.
                ManagedObjectReference ownReference = Query(service => service.FindByIp(Connection.ServiceContent.searchIndex, null, coreIp, true));

                // If no VM has that IP, the method logs and returns without changing anything.
                if (ownReference == null)
                {
                    _logger.Info("Virtual machine with IP '{0}' not found. Detach virtual disks can't be performed.", Environment.MachineName);
                    return;
                }

                EsxVirtualMachine coreVirtualMachine = GetVmFromMor(ownReference);

                _logger.Debug("Virtual machine '{0}' with Core has been found.", coreVirtualMachine.Name);
                
                // The current hardware list is read live from the server rather than from stored
                // inventory.
                VirtualMachineConfigInfo coreVmConfiguration = (VirtualMachineConfigInfo)GetDynamicProperty(ownReference, "config");
                IEnumerable<VirtualDisk> coreVmDisks = coreVmConfiguration.hardware.device.OfType<VirtualDisk>();
                IEnumerable<IGrouping<string, VirtualDisk>> groupedVirtualDisks = coreVmDisks.GroupBy(x => x.GetUuid());
                // Only disks whose UUID appears more than once on this VM, and which are both
                // non-persistent and independent, are selected. For example, two disks sharing one
                // UUID, one persistent and one independent non-persistent, yield only the second.
                VirtualDisk[] detachableDisks = groupedVirtualDisks.Where(disks => disks.Count() > 1).SelectMany(x => x.ToArray()).Where(d => d.IsNonPersistent() && d.IsIndependent()).ToArray();
                
                if (!detachableDisks.Any())
                {
                    _logger.Debug("Virtual disks for detach not found.");
                    return;
                }

                // Snapshot configurations are keyed by snapshot name, and ToDictionary throws
                // ArgumentException if two snapshots have the same name.
                Dictionary<string, VirtualMachineConfigInfo> snapshotsConfig = coreVirtualMachine.GetSnapshots()
                    .ToDictionary(snap => snap.Name, snap => coreVirtualMachine.GetSnapshotConfigInfo(snap));

                var detachDisksIds = detachableDisks.Select(x => x.key).ToList();
                // A snapshot is selected when its hardware contains a device key of any selected
                // disk. Device keys are compared, not file names.
                IEnumerable<string> snapshotsToDelete =
                    snapshotsConfig.Where(x => x.Value.hardware.device.OfType<VirtualDisk>().Select(d => d.key).Intersect(detachDisksIds).Any()).Select(snap => snap.Key);

                // Matching snapshots are removed one at a time before the detach call runs.
                foreach (string snapshotName in snapshotsToDelete)
                {
                    coreVirtualMachine.RemoveSnapshot(snapshotName, cancellationToken);
                    _logger.Info("Snapshot '{0}' has been removed from VM '{1}'", snapshotName, coreVirtualMachine.Name);
                }

                foreach (VirtualDisk disk in detachableDisks)
                {
                    // The cast requires each selected disk to have a file backing; another backing
                    // type throws InvalidCastException here.
                    _logger.Info("Detaching virtual disk file '{0}'", ((VirtualDeviceFileBackingInfo) disk.backing).fileName);
                }

                // All selected disks are detached in one call.
                coreVirtualMachine.DetachDisks(cancellationToken, detachableDisks.ToArray());
                _logger.Info("Detach remaining virtual disks has been finished successfully.");
            }
        }

        public IEnumerable<EsxFileLocation> QueryDataStoreFiles(string datacenterId, string computeResourceId, string dataStoreId, string path, string[] patterns)
        {
            // Null patterns mean every file. No detail flags are set, so Size ends up 0 whenever
            // the server leaves fileSize unspecified.
            var searchSpec = new HostDatastoreBrowserSearchSpec
            {
                matchPattern = patterns ?? new[] { "*" }
            };

            return QueryDataStoreFilesInternal(datacenterId, computeResourceId, dataStoreId, path, searchSpec);
        }

        public IEnumerable<EsxFileLocation> QueryDataStoreFilesWithDetails(string datacenterId, string computeResourceId,
            string dataStoreId, string path, string[] patterns)
        {
            // With XmlSerializer-style proxies, a false ...Specified flag leaves an optional
            // member out of the request, so fileOwnerSpecified must be set for fileOwner to be
            // sent.
            var fileQueryFlags = new FileQueryFlags
            {
                fileSize = true,
                fileOwner = true,
                fileOwnerSpecified = true,
                fileType = true,
                modification = true
            };

            var searchSpec = new HostDatastoreBrowserSearchSpec
            {
                matchPattern = patterns ?? new[] { "*" },
                details = fileQueryFlags
            };
            return QueryDataStoreFilesInternal(datacenterId, computeResourceId, dataStoreId, path, searchSpec);
        }
        #endregion

        public void ValidateLicense()
        {
            _licenseValidator.Validate();
        }

        public void StopUpdating()
        {
            // This does not wait: a GetUpdates call already running for this server finishes
            // before the flag takes effect.
            _stopped = true;
        }
        
        #region Other Non-Accessible Methods

        private static WaitingForUpdatesContainer InitializeWaitingForUpdatesContainer()
        {
            var container = new WaitingForUpdatesContainer();
            // At process exit, Stop cancels the poller and waits for its current round, which can
            // include the 10-second sleep.
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => container.Stop();
            return container;
        }

        private IEnumerable<EsxFileLocation> QueryDataStoreFilesInternal(string datacenterId, string computeResourceId, string dataStoreId, string path, HostDatastoreBrowserSearchSpec searchSpec)
        {
            // The lookups and the search run inside one connection Query callback. The vimService
            // argument is used only for SearchDatastore_Task, while the wait and the property
            // reads go through this class's own Query.
            IEnumerable<EsxFileLocation> result = _esxConnection.Query(vimService =>
            {
                IEsxDatacenter dataCenter = Datacenters.FirstOrDefault(x => x.Id == datacenterId);
                // Missing ids throw InvalidOperationException here, unlike the VcenterException
                // thrown by location validation.
                if (dataCenter == null)
                {
                    string msg = SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.DatacenterWithIdNotFoundError, datacenterId);
                        throw new InvalidOperationException(msg);
                    }

                IEsxComputeResource cr = dataCenter.ComputeResources.FirstOrDefault(x => x.Id == computeResourceId);
                if (cr == null)
                {
                    string msg = SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.ComputeResourceWithIdNotFoundError, computeResourceId);
                    throw new InvalidOperationException(msg);
                }

                IEsxDatastore ds = cr.Datastores.FirstOrDefault(x => x.Id == dataStoreId);
                if (ds == null)
                {
                    string msg = SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.DatastoreWithIdNotFoundError, dataStoreId);
                    throw new InvalidOperationException(msg);
                    }


                ManagedObjectReference task = vimService.SearchDatastore_Task(ds.DatastoreBrowser, path, searchSpec);
                // The wait has no caller token, so only service shutdown can cancel the search.
                WaitForTaskCompletion(task);

                // The whole info object is read again after completion to get state and result
                // together.
                ObjectContent taskResult = GetObjectProperties(_esxConnection.PropCol, task, new[] { "info" }).FirstOrDefault();

                var info = taskResult.propSet.FirstOrDefault().val as TaskInfo;
                // Any state other than success throws, even though WaitForTaskCompletion has
                // already rejected the error state.
                if (info.state != TaskInfoState.success)
                {
                    throw new InvalidOperationException(VirtualizationLocalization.FileSearchtaskFailedError);
                }
                
                var esxFileLocations = new Collection<EsxFileLocation>();
                    HostDatastoreBrowserSearchResults hDatastoreBrowserSearchResults = info.result as HostDatastoreBrowserSearchResults;
                    // A search with no matching files gives a null file array, which yields an
                    // empty collection.
                    if (hDatastoreBrowserSearchResults.file != null)
                    {
                    foreach (VimApi.FileInfo file in hDatastoreBrowserSearchResults.file)
                    {
                        // All entries share the folderPath of the single results object, and Size
                        // is 0 when fileSize was not specified.
                        esxFileLocations.Add(new EsxFileLocation
                        {
                            FolderPath = hDatastoreBrowserSearchResults.folderPath,
                            FileName = file.path,
                            Size = (ulong)(file.fileSizeSpecified ? file.fileSize : 0),
                            FriendlyFileName = file.friendlyName,
                        });
                        }
                    }
                return esxFileLocations;
            });
            
            return result;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Not complicated at all")]
        private IEsxVirtualMachine CreateVirtualMachineInternal(EsxVirtualMachineLocation location, VirtualMachineParameters parameters, CancellationToken cancellationToken, bool isVirtualAppliance)
        {
            // Guest OS compatibility is checked before any lookup. It uses VersionInfo from
            // Connect or, on vCenter, the oldest host of the target compute resource.
            ValidateEsxiMinSupportedWindowsVersion(location, parameters);

            ValidateEsxVirtualMachineLocation(location);

            // These lookups repeat the ones in ValidateEsxVirtualMachineLocation in order to
            // obtain the objects themselves.
            IEsxDatacenter dc = Datacenters.FirstOrDefault(x => x.Id == location.DatacenterId);
            if (dc == null)
            {
                throw new VcenterException(VirtualizationLocalization.CouldNotFindDatacenter);
            }

            IEsxComputeResource cr = dc.ComputeResources.FirstOrDefault(x => x.Id == location.ComputeResourceId);
            if (cr == null)
            {
                throw new VcenterException(VirtualizationLocalization.CouldNotFindComputeResource);
            }

            IEsxResourcePool rp = cr.ResourcePools.FirstOrDefault(x => x.Id == location.ResourcePoolId);
            if (rp == null)
            {
                throw new VcenterException(VirtualizationLocalization.CouldNotFindResourcePool);
            }

            ManagedObjectReference taskMor = null;
            
            var configurationSetupStatus = new ConfigurationSetupStatus();
            
            var configurationFiles = parameters.ConfigurationFiles;
            // The configuration-file path is tried only when it is requested and files exist. If
            // it fails, the failure is recorded in the status and creation falls back to building
            // a fresh spec.
            if (location.CreationDetails.UseVirtualMachineConfigurationFiles && configurationFiles.Any())
            {   
                configurationSetupStatus.ConfigurationProvided = true;

                try
                {
                    taskMor = CreateVirtualMachineFromConfigurationFile(location, configurationFiles, dc, rp, cancellationToken);
                }
                catch (VirtualMachineCreationFromFileFailedException exception)
                {
                    configurationSetupStatus.FailureReason = exception;
                    _logger.ErrorException(exception, "Failed to create virtual machine from configuration file.");
                }
            }

            // taskMor is non-null here only if the file path registered the VM. In either case it
            // is a completed task whose info.result is the new VM reference.
            taskMor = taskMor ?? TryCreateVirtualMachine(location, parameters, cancellationToken, dc, cr, rp, isVirtualAppliance);
            var currentVirtualMachine = GetVmFromTask(taskMor);
            
            // TryAdd fails when an object with this id is already stored, for example one added by
            // an enter update from the poller. The stored copy is then removed and the freshly
            // read one added.
            bool virtualMachineAdded = ObjectsStorage.TryAdd(currentVirtualMachine);
            if (!virtualMachineAdded)
            {
                if (ObjectsStorage.VirtualMachines.ContainsKey(currentVirtualMachine.Id))
                {
                    ObjectsStorage.Remove(currentVirtualMachine.Id);
                    virtualMachineAdded = ObjectsStorage.TryAdd(currentVirtualMachine);
                }
            }

            // This also accepts the case where the re-add failed but storage still holds a VM with
            // this id.
            if (virtualMachineAdded || ObjectsStorage.VirtualMachines.ContainsKey(currentVirtualMachine.Id))
            {                
                // SCSI controllers are created only when the new VM has none. Memory is changed
                // only when it differs from RamMegabytes, for example a registered vmx with 4096
                // MB when 8192 MB was requested.
                if (!currentVirtualMachine.Configuration.NativeConfig.hardware.device.Any(d => d is VirtualSCSIController))
                {
                    currentVirtualMachine.CreateScsiControllers(parameters, cancellationToken, false);
                }

                long currentMemoryConfiguration = parameters.RamMegabytes;
                if (currentVirtualMachine.Configuration.NativeConfig.hardware.memoryMB != currentMemoryConfiguration)
                {
                    currentVirtualMachine.SetMemoryConfiguration(currentMemoryConfiguration, cancellationToken);
                }

                // The returned object is whatever storage holds under the id at this point, and
                // the configuration status is set on that object.
                currentVirtualMachine = ObjectsStorage.VirtualMachines[currentVirtualMachine.Id];
                currentVirtualMachine.UpdateConfigurationSetupStatus(configurationSetupStatus);
                
                return currentVirtualMachine;
            }

            // This is reached only when neither the add nor a stored copy produced a VM under the
            // new id.
            throw new VcenterException(VirtualizationLocalization.CouldNotFindVirtualMachineThatRegistered);
        }

        private static string[] GetPropertiesForTask(Action<int, int> callback, CancellationToken cancellationToken)
        {
            
            // Requests only what the loop reads: state, error and name every time, progress when
            // there is a callback, and cancelable when there is a real token. No callback and a
            // real token give four paths.
            var properties = new List<string>
            {
                    "info.state",
                    "info.error",
                    "info.name",
            };
            
            if (callback != null)
            {
                properties.Add("info.progress");
            }

            if (cancellationToken != CancellationToken.None)
            {
                properties.Add("info.cancelable");
            }

            return properties.ToArray();
        }

        private EsxHostSystem FindHostSystemByAddress(IEnumerable<IPAddress> addresses)
        {
            // Addresses are compared as text, ignoring case, against the host's IPv4 address and
            // each IPv6 address, so the form produced by IPAddress.ToString must match the stored
            // form.
            var hostNames = addresses.Select(a => a.ToString()).ToList();
            return ObjectsStorage.HostSystems.Values.FirstOrDefault(
                    h =>
                    hostNames.Any(
                        ip =>
                        h.IPv4Address.Equals(ip, StringComparison.OrdinalIgnoreCase) || h.IPv6Addresses.Any(a => a.Equals(ip, StringComparison.OrdinalIgnoreCase))));
        }

        private EsxHostSystem FindHostSystemByName(string hostName)
        {
            // A host matches on its short name or its fully qualified name, ignoring case.
            return ObjectsStorage.HostSystems.Values.FirstOrDefault(h =>
                h.HostName.Equals(hostName, StringComparison.OrdinalIgnoreCase) ||
                h.FullyQualifiedDomainName.Equals(hostName, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsInvisibleVirtualMachine(IEsxObject esxObject)
        {
            var vmIsInvisible = esxObject as EsxVirtualMachine;
            // Objects that are not VMs are never hidden.
            if (vmIsInvisible == null)
            {
                return false;
            }

            if (vmIsInvisible.HostSystem != null)
            {
                try
                {
                    // With a host known, a VM is hidden when its name is "unknown", its host is
                    // disconnected or not responding, it is orphaned, or it is a template. For
                    // example, a template on a connected host is hidden.
                    return
                        !(!string.Equals(esxObject.Name, "unknown", StringComparison.OrdinalIgnoreCase)
                        && vmIsInvisible.HostSystem.ConnectionState != EsxHostSystemConnectionState.disconnected
                        && vmIsInvisible.HostSystem.ConnectionState != EsxHostSystemConnectionState.notResponding
                        && !vmIsInvisible.IsOrphaned)
                        || vmIsInvisible.Configuration.NativeConfig.template;
                }
                catch (VcenterException exception)
                {
                    // A VcenterException while reading host or configuration data hides the VM
                    // instead of failing the whole listing.
                    _logger.ErrorException(exception, "Failed to get information about vm. We will ignore this machine.");
                    return true;
                }
            }

            // Without a host, only the name and the orphaned flag decide, so templates stay
            // visible in this case.
            return string.Equals(esxObject.Name, "unknown", StringComparison.OrdinalIgnoreCase) || vmIsInvisible.IsOrphaned;
        }

        /// <summary>
        /// Builds the traversal that GetPropertyFilterSpec starts at the root folder. Folders lead
        /// to child folders and datacenters, datacenters to their host, VM and datastore branches,
        /// compute resources to hosts and resource pools, and pools to nested pools and VMs.
        /// SelectionSpec entries refer to traversal specs by name, so the names must match the
        /// specs that define them.
        /// </summary>
        [SuppressMessage(
            "Microsoft.StyleCop.CSharp.NamingRules",
            "SA1305:FieldNamesMustNotUseHungarianNotation",
            Justification = "Nothing in this file uses hungarian notation")]
        private static TraversalSpec BuildTraversalSpec()
        {
            // For ResourcePool=> (ResourcePool, VirtualMachine)
            var tsRpToRp = new TraversalSpec
            {
                type = "ResourcePool",
                path = "resourcePool",
                skip = false,
                name = "rpToRp",
                selectSet =
                    new[]
                    {
                        // Recurnsion for the ResourePool
                        new SelectionSpec
                        {
                            // Referring to its own name makes the pool walk recursive, so nested
                            // pools at any depth are visited.
                            name = "rpToRp"
                        },
                        // Recurnsion for the VirtualMachine of ResourcePool
                        new SelectionSpec
                        {
                            name = "rpToVm"
                        }
                    }
            };

            // For ResourcePool-> {VirtualMachine}
            var tsRpToVm = new TraversalSpec
            {
                type = "ResourcePool",
                path = "vm",
                skip = false,
                name = "rpToVm",
                selectSet = new SelectionSpec[]
                {
                }
            };

            // For ComputeResource-> (ResourcePool, HostSystem)
            var tsCrToRp = new TraversalSpec
            {
                type = "ComputeResource",
                path = "resourcePool",
                skip = false,
                name = "crToRp",
                selectSet = new SelectionSpec[]
                {
                    // Recurnsion for the ResourcePool
                    tsRpToRp,
                    // Recurnsion for the VirtualMachine of ComputeResource
                    new SelectionSpec
                    {
                        name = "rpToVm"
                    }
                }
            };

            // Reaches the hosts of a compute resource. Its empty selectSet ends this branch at the
            // hosts.
            var tsCrToH = new TraversalSpec
            {
                type = "ComputeResource",
                path = "host",
                skip = false,
                name = "crToH",
                selectSet = new SelectionSpec[]
                {
                }
            };

            // For Datacenter -> (Folder, Datastore, Vm)

            var tsDcHostFolder = new TraversalSpec
            {
                type = "Datacenter",
                path = "hostFolder",
                skip = false,
                name = "dcToHf",
                selectSet = new SelectionSpec[]
                { 
                    new SelectionSpec
                    {
                        // Sends the datacenter's host folder back through visitFolders, which
                        // reaches the compute resources that crToH and crToRp then expand.
                        name = "visitFolders"
                    }
                }
            };

            var tsDcDatastoreFolder = new TraversalSpec
            {
                type = "Datacenter",
                path = "datastore",
                skip = false,
                name = "dcToDs",
                selectSet = new SelectionSpec[]
                {
                    new SelectionSpec
                    {
                        // Datacenter.datastore yields the datastores themselves, whose properties
                        // the Datastore property spec reads.
                        name = "visitFolders"
                    }
                }
            };

            var tsDcVmFolder = new TraversalSpec
            { 
                type = "Datacenter",
                path = "vmFolder",
                skip = false,
                name = "dcToVmf",
                selectSet = new SelectionSpec[]
                {
                    new SelectionSpec
                    {
                        // The VM folder and any nested VM folders are walked by the same folder
                        // spec.
                        name = "visitFolders"
                    }
                }
            };

            // For HostSystem=> (vm)
            var tsHToVm = new TraversalSpec
            {
                type = "HostSystem",
                path = "vm",
                skip = false,
                name = "HToVm",
                selectSet = new SelectionSpec[]
                {
                    new SelectionSpec
                    {
                        name = "visitFolders"
                    }
                }
            };

            // For Folder -> (Folder, Datacenter)
            var tsFolder = new TraversalSpec
            {
                type = "Folder",
                path = "childEntity",
                skip = false,
                name = "visitFolders",
                selectSet = new SelectionSpec[]
                {
                    new SelectionSpec
                    {
                        // The folder spec refers to itself by name for nested folders. Together
                        // with tsCrToRp, which embeds tsRpToRp, every name used by a SelectionSpec
                        // is defined somewhere in this tree.
                        name = "visitFolders"
                    },
                    tsDcHostFolder,
                    tsDcDatastoreFolder,
                    tsDcVmFolder,
                    tsCrToH,
                    tsCrToRp,
                    tsHToVm,
                    tsRpToVm
                }
            };

             // Only the folder spec is returned, and it carries every other spec inside it.
             return tsFolder;
        }

        private static void ThrowIfMissing(ObjectContent objectContent)
        {
            // This throws only when the object came back with no properties at all and a non-empty
            // missingSet; partial results pass.
            if ((objectContent.propSet != null) || (objectContent.missingSet == null) || (objectContent.missingSet.Length == 0))
            {
                return;
            }

            string type = objectContent.obj == null ? string.Empty : objectContent.obj.type;
            // Fault messages are made distinct and joined one per line, so two identical
            // permission faults appear once.
            IEnumerable<string> reasons = objectContent.missingSet.Select(m => m.fault == null ? string.Empty : m.fault.localizedMessage).Distinct();
            string reasonsJoined = string.Join(Environment.NewLine, reasons);
            throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.UnableToRetrieveObject, type, reasonsJoined));
        }

        private EsxVirtualMachine GetVmFromTask(ManagedObjectReference taskMor)
        {
            // info.result of a CreateVM_Task or RegisterVM_Task is the new VM's reference; a null
            // result means no VM can be built.
            var virtualMachineMor = (ManagedObjectReference)GetDynamicProperty(taskMor, "info.result");
            if (virtualMachineMor == null)
            {
                throw new VcenterException(VirtualizationLocalization.CouldNotFindVirtualMachineThatRegistered);
            }

            return GetVmFromMor(virtualMachineMor);
        }

        private EsxVirtualMachine GetVmFromMor(ManagedObjectReference virtualMachineMor)
        {
            // Reads the core paths of the inventory filter, without parentVApp and the summary
            // paths, and builds the object from the first returned content.
            ObjectContent[] virtualMachine = GetObjectProperties(null, virtualMachineMor, new[] { "name", "parent", "layout", "datastore", "resourcePool", "config" });
            return new EsxVirtualMachine(this, virtualMachineMor, virtualMachine[0]);
        }

        private void RebuildEsxObjectsTree(IEnumerable<ObjectContent> objects)
        {
            // Storage and the host list are cleared first. If any object fails to convert, the
            // exception propagates and the storage keeps only the objects added before it.
            ObjectsStorage.Clear();
            HostSystems.Clear();
            foreach (ObjectContent objectContent in objects)
            {
                try
                {
                    AddEsxObject(objectContent);
                }
                catch (Exception exception)
                {
                    _logger.ErrorException(exception, exception.Message);
                    throw;
                }
            }

            // Each host then costs two more round trips, one for CPU info and one for packages.
            // HostSystems is rebuilt from scratch, so GetSummary reflects only the latest Refresh.
            if (ObjectsStorage.HostSystems.Any())
            {
                foreach (var hostSystem in ObjectsStorage.HostSystems.Values)
                {
                    var serCpuInfo = (HostCpuInfo)GetDynamicProperty(hostSystem.Mor, "hardware.cpuInfo");
                    var hostCpuPackages = (HostCpuPackage[])GetDynamicProperty(hostSystem.Mor, "hardware.cpuPkg");

                    HostSystems.Add(
                        new HostSystemInfo
                        {
                            EsxHostSystem = hostSystem,
                            ServerCpuInfo = serCpuInfo,
                            HostCpuPackages = hostCpuPackages
                        });
                }
            }

            // Runs last because it reads the stored hosts or the vCenter settings object.
            UpdateServerConfiguration();
        }

        private PropertyFilterSpec GetPropertyFilterSpec()
        {
            IEnumerable<string> hostSystemProperties = CreateHostSystemProperties();
            IEnumerable<string> virtualMachineProperties = CreateVirtualMachineProperties();

            TraversalSpec tSpec = BuildTraversalSpec();

            var propertySpecs = new List<PropertySpec>();
            // Each managed type gets an explicit path list with all false. allSpecified is set so
            // that the false value is actually sent.
            propertySpecs.Add(new PropertySpec
                      {
                          type = "Folder",
                          all = false,
                          allSpecified = true,
                          pathSet = new[] { "name", "parent" }
                      });
            propertySpecs.Add(new PropertySpec
                      {
                          type = "Datacenter",
                          all = false,
                          allSpecified = true,
                          pathSet = new[] { "name", "parent", "vmFolder" }
                      });
            propertySpecs.Add(new PropertySpec
                      {
                          type = "HostSystem",
                          all = false,
                          allSpecified = true,
                          pathSet = hostSystemProperties.ToArray()
                      });
            propertySpecs.Add(new PropertySpec
                      {
                          type = "ResourcePool",
                          all = false,
                          allSpecified = true,
                          pathSet = new[] { "name", "parent", "resourcePool", "owner" }
                      });
            propertySpecs.Add(new PropertySpec
                      {
                          type = "VirtualMachine",
                          all = false,
                          allSpecified = true,
                          pathSet = virtualMachineProperties.ToArray()
                      });
            propertySpecs.Add(new PropertySpec
                      {
                          type = "ComputeResource",
                          all = false,
                          allSpecified = true,
                          pathSet = new[] { "name", "parent", "resourcePool", "datastore", "environmentBrowser", "effectiveRole" }
                      });
            propertySpecs.Add(new PropertySpec
                      {
                          type = "ClusterComputeResource",
                          all = false,
                          allSpecified = true,
                          pathSet = new[] { "name", "parent", "resourcePool", "datastore", "environmentBrowser", "effectiveRole" }
                      });
            propertySpecs.Add(new PropertySpec
                      {
                          type = "Datastore",
                          all = false,
                          allSpecified = true,
                          pathSet = new[] { "host", "summary.name", "summary.type", "summary.capacity", "summary.freeSpace", "info.maxFileSize", "summary.accessible", "browser", "summary.maintenanceMode" }
                      });
           

            var objectSpecs = new List<ObjectSpec>();
            // The root folder is the only traversal start point. On vCenter, the settings object
            // is added as a second start point without a traversal.
            objectSpecs.Add(new ObjectSpec
                            {
                                obj = _esxConnection.Root,
                                selectSet = new[] { tSpec },
                                skip = false
                            });

            // The settings paths are requested only from vCenter, which is why
            // ServerConfiguration.IsVcenter must already be set by Connect.
            if (ServerConfiguration.IsVcenter)
            {
                PropertySpec virtualCenterSettingsPropertySpec = new PropertySpec
                {
                    type = "OptionManager",
                    all = false,
                    allSpecified = true,
                    pathSet = new[]
                       {
                           "setting[\"VirtualCenter.AutoManagedIPV4\"].value",
                           "setting[\"VirtualCenter.AutoManagedIPV6\"].value",
                           "setting[\"VirtualCenter.ManagedIP\"].value",
                       }
                };
                ObjectSpec virtualCenterSettingsObjectSpec = new ObjectSpec
                {
                    obj = _esxConnection.ServiceContent.setting
                };
                objectSpecs.Add(virtualCenterSettingsObjectSpec);
                propertySpecs.Add(virtualCenterSettingsPropertySpec);
            }
            
            return new PropertyFilterSpec
            {
                objectSet = objectSpecs.ToArray(),
                propSet = propertySpecs.ToArray()
            };
        }

        private IEnumerable<string> CreateHostSystemProperties()
        {
            var hostProperties = new List<string>
                                 {
                                     "name", 
                                     "parent", 
                                     "config.product.build", 
                                     "config.product.version", 
                                     "config.product.fullName", 
                                     "vm", 
                                     "hardware.cpuInfo", 
                                     "hardware.systemInfo.uuid",
                                     "runtime.connectionState",
                                 };

            // vCenter hosts report their network configuration paths, while a standalone host
            // reports summary.managementServerIp instead.
            if (ServerConfiguration.IsVcenter)
            {
                hostProperties.AddRange(new[] { "config.network.consoleVnic", "config.network.vnic", "config.network.dnsConfig" });
            }
            else
            {
                hostProperties.Add("summary.managementServerIp");
            }

            return hostProperties;
        }

        private IEnumerable<string> CreateVirtualMachineProperties()
        {
            var virtualMachineProperties = new List<string>
            {
                    "name", "parent", "layout", "datastore", "resourcePool", "config", "parentVApp", "summary.runtime.connectionState",
            };
               
            // consolidationNeeded is requested only from major version 5 on. EsxServerVersion must
            // therefore be set by Connect before the first filter is built.
            if (EsxServerVersion.Major >= 5)
            {
                virtualMachineProperties.Add("summary.runtime.consolidationNeeded");
            }
            return virtualMachineProperties;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "This error appeared during migration to the Visual Studio 2017. I'm not going to refactor code now. I have to compile it with the new VS. That's it.")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's should be")]
        private void GetUpdates()
        {
            // The round is skipped when the instance is disposed, disconnected or shutting down,
            // and the poller calls again on its next round.
            if (!IsConnected || _shutdownCancellationToken.IsCancellationRequested)
            {
                return;
            }

            try
            {
                // The spec is rebuilt every round but sent only when a filter must be created. The
                // true argument asks for partial updates.
                PropertyFilterSpec changeSpecs = GetPropertyFilterSpec();

                if (_updateFilterSpec == null)
                {
                    _updateFilterSpec = Query(service => service.CreateFilter(_esxConnection.PropCol, changeSpecs, true));
                }

                // Passing the stored version makes each call return only the changes since the
                // previous call.
                UpdateSet updateSet = Query(service => service.WaitForUpdates(_esxConnection.PropCol, _updateVersion));

                // The version is stored before the skip check below, so even a skipped set moves
                // the stream forward.
                _updateVersion = updateSet != null ? updateSet.version : _updateVersion;

                // No filter set means nothing changed. A set whose version is "1" is stored but
                // not applied.
                if (updateSet == null || updateSet.filterSet == null || string.Equals(updateSet.version, "1"))
                {
                    return;
                }


                IEnumerable<ObjectUpdate> objectUpdates = updateSet.filterSet.SelectMany(propertyFilterUpdate => propertyFilterUpdate.objectSet);

                foreach (ObjectUpdate objectUpdate in objectUpdates)
                {
                    // enter adds, leave removes and modify patches the properties of the stored
                    // object. Other kinds are ignored.
                    switch (objectUpdate.kind)
                    {
                        case ObjectUpdateKind.enter:
                            {
                                AddEsxObject(objectUpdate);
                                break;
                            }

                        case ObjectUpdateKind.leave:
                            {
                                DeleteEsxObject(objectUpdate);
                                break;
                            }

                        case ObjectUpdateKind.modify:
                            {
                                UpdateEsxObject(objectUpdate);
                                break;
                            }
                    }
                }
            }
            catch (SoapException soapException)
            {
                // SOAP, web and vCenter failures reset the filter and version, so the next round
                // starts the change stream over.
                HandleUpdateException(soapException);
            }
            catch (WebException webException)
            {
                HandleUpdateException(webException);
            } 
            catch (VcenterException vcenterException)
            {
                HandleUpdateException(vcenterException);
            }
            catch (NullReferenceException exception)
            {
                // The connection is null only after Dispose, so this exception is logged at Trace
                // in that case and at Error otherwise. Nothing is rethrown, and the poller moves
                // on to the other servers.
                LogLevel logLevel = this._esxConnection == null ? LogLevel.Trace : LogLevel.Error;
                _logger.LogException(logLevel, exception, "Object is null");
            }
            catch (Exception exception)
            {
                _logger.ErrorException(exception, "Unexpected error during retrieving updates for " + Server);
            }
        }

        private void AddEsxObject(ObjectUpdate objectUpdate)
        {
            EsxObjectBase esxObject = EsxObjectConverter.ToEsxObject(objectUpdate);
            AddEsxObject(esxObject);
        }

        private void AddEsxObject(ObjectContent objectContent)
        {
            // On the initial load, objects missing all their properties throw here, while update
            // entries go straight to the converter.
            ThrowIfMissing(objectContent);
            EsxObjectBase esxObject = EsxObjectConverter.ToEsxObject(objectContent);
            AddEsxObject(esxObject);
        }

        private void AddEsxObject(EsxObjectBase esxObject)
        {
            // Each object gets a back reference before it is stored. TryAdd keeps an already
            // stored object with the same id, and the Added event fires only for a real insert.
            esxObject.EsxServer = this;
            if (ObjectsStorage.TryAdd(esxObject))
            {
                EventHandler<EsxObjectEventArgs> handler = EsxObjectAdded;
                if (handler != null)
                {
                    handler(this, new EsxObjectEventArgs(esxObject));
                }
            }
        }

        private void DeleteEsxObject(ObjectUpdate objectUpdate)
        {
            // Removal uses the reference's Value, the same id that UpdateEsxObject uses for its
            // lookup.
            ObjectsStorage.Remove(objectUpdate.obj.Value);
        }

        private void UpdateEsxObject(ObjectUpdate objectUpdate)
        {
            EsxObjectBase esxObject;

            // Each change is applied by its property path, and changes for an unknown id are
            // dropped.
            if (ObjectsStorage.AllObjects.TryGetValue(objectUpdate.obj.Value, out esxObject))
            {
                foreach (PropertyChange propertyChange in objectUpdate.changeSet)
                {
                    esxObject.SetProperty(propertyChange.name, propertyChange.val);
                }
            }

            // A change to the vCenter settings object, or to a host on a standalone server, can
            // change the management address or server id, so the configuration is recomputed.
            if (esxObject is EsxVirtualCenterSettings || (!ServerConfiguration.IsVcenter && esxObject is EsxHostSystem))
            {
                UpdateServerConfiguration();
            }

            OnUpdateEsxObject(esxObject);
        }
        
        private void UpdateServerConfiguration()
        {
            if (!ServerConfiguration.IsVcenter)
            {
                // On a standalone server, the first stored host supplies the address and the id
                // from its BIOS UUID. Nothing changes when no host is stored.
                var hostSystem = ObjectsStorage.HostSystems.Values.FirstOrDefault();
                if (hostSystem != null)
                {
                    ServerConfiguration.ManagementServerAddress = hostSystem.ManagementServerAddress;
                    ServerConfiguration.ServerId = hostSystem.BiosUuid.ToGuid();
                }
            }
            else
            {
                // On vCenter, the address comes from the settings object if one is stored, while
                // ServerId comes from the about instanceUuid in every case.
                var virtualCenterSettings = AllObjects.Values.OfType<EsxVirtualCenterSettings>().FirstOrDefault();
                if (virtualCenterSettings != null)
                {
                    ServerConfiguration.ManagementServerAddress = virtualCenterSettings.ManagementServerAddress;
                }

                ServerConfiguration.ServerId = Connection.ServiceContent.about.instanceUuid.ToGuid();
            }
        }

        private void HandleUpdateException(Exception updateException)
        {
            _logger.WarnException(updateException, "Failed retrieving updates");
            // Clearing both values makes the next round create a new filter and request updates
            // from an empty version.
            _updateFilterSpec = null;
            _updateVersion = string.Empty;
        }

        private IEnumerable<ObjectContent> RetrieveEsxObjectContents()
        {
            PropertyFilterSpec spec = GetPropertyFilterSpec();
            // One RetrieveProperties call with the full traversal returns the whole inventory for
            // Refresh.
            ObjectContent[] result = Query(service => service.RetrieveProperties(_esxConnection.PropCol, new[] { spec }));
            return result;
        }

        private EsxServerProductLine GetProductLine()
        {
            EsxServerProductLine productLine = EsxServerProductLine.Unknown;

            // Uses the same mapping as GetInfo, with unrecognised product lines giving Unknown.
            switch (_esxConnection.ServiceContent.about.productLineId)
            {
                case "esx":
                    productLine = EsxServerProductLine.Esx;
                    break;

                case "embeddedEsx":
                    productLine = EsxServerProductLine.Esxi;
                    break;
            }

            return productLine;
        }

        private void OnUpdateEsxObject(EsxObjectBase esxObject)
        {
            EventHandler<EsxObjectEventArgs> handler = EsxObjectUpdated;
            if (handler != null)
            {
                handler(this, new EsxObjectEventArgs(esxObject));
            }
        }

        private string GetTaskDisplayName(ManagedObjectReference task)
        {
            // Makes two reads: the task's descriptionId, then the TaskManager's method description
            // for that key. Key X gives the path description.methodInfo["X"], and the result is
            // null when no ElementDescription comes back.
            string descriptionKey = (string)GetDynamicProperty(task, "info.descriptionId");
            string path = string.Format(CultureInfo.InvariantCulture, "description.methodInfo[\"{0}\"]", descriptionKey);

            var elementDescription = GetDynamicProperty(Connection.ServiceContent.taskManager, path) as ElementDescription;
            return elementDescription != null ? elementDescription.label : null;
        }

        private CacheItemPolicy GetCacheItemPolicy()
        {
            // The expiry is absolute, so reading a value does not extend its lifetime.
            return new CacheItemPolicy
            {
                AbsoluteExpiration = new DateTimeOffset(DateTime.UtcNow.Add(_agentMetadataUpdatePeriod))
            };
        }

        private static PropertyFilterSpec[] CreatePropertyFilterForRecentTasks(ManagedObjectReference taskManagerRef)
        {
            // Walks TaskManager.recentTask and reads only entity and state from each Task. Content
            // without these properties gives a null entity and is ignored by WaitForRunningTasks.
            PropertySpec propertySpec = new PropertySpec
            {
                all = false,
                type = "Task",
                pathSet = new[]
                {
                    "info.entity",
                    "info.state",
                }
            };

            ObjectSpec objectSpec = new ObjectSpec
            {
                obj = taskManagerRef,
                skip = false,
                skipSpecified = true,
                selectSet = new[]
                {
                    new TraversalSpec
                    {
                        type = "TaskManager",
                        path = "recentTask",
                        skip = false,
                    }
                }
            };

            PropertyFilterSpec propertyFilterSpec = new PropertyFilterSpec
            {
                propSet = new[]{propertySpec},
                objectSet = new[] { objectSpec},
            };

            return new[] {propertyFilterSpec};
        }

        private static T ParsePropertyOrDefault<T>(ObjectContent objectContent, string propName)
        {
            T propertyValue = default(T);

            // Returns default(T) unless exactly one property has the given name.
            if (objectContent == null || objectContent.propSet == null || objectContent.propSet.Length == 0
                || objectContent.propSet.Count(p => p.name == propName) != 1)
            {
                return propertyValue;
            }

            try
            {
                // A value of the wrong type is logged at Trace and also gives default(T).
                propertyValue = (T)objectContent.propSet.Single(p => p.name == propName).val;
            }
            catch (InvalidOperationException exception)
            {
                _logger.TraceException(exception, "Unable to parse property with name '{0}'", propName);
            }
            catch (InvalidCastException exception)
            {
                _logger.TraceException(exception, "Unable to parse property with name '{0}'", propName);
            }

            return propertyValue;
        }

        private string LoadEsxSslThumbprint()
        {
            // Requires Server and Port to be set, which Connect does just before calling this.
            string thumbprint = Openssl.GetSslThumbprint(Server, Port);
            if (string.IsNullOrWhiteSpace(thumbprint))
            {
                _logger.Warn("Unable to get SSL thumbprint from {0}", Server);
                return thumbprint;
            }

            // A colon is inserted after every two characters and the trailing colon removed, so
            // "AB12CD" becomes "AB:12:CD:" and then "AB:12:CD".
            string thumbprintWithColon = Regex.Replace(thumbprint, ".{2}", "$0:");
            return thumbprintWithColon.Remove(thumbprintWithColon.Length - 1);
        }

        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "ESXi", Justification = "This is abbreviation")]
        private EsxServerVersionInfo ParseServerVersion(Version version, EsxServerProductLine productLine)
        {
            switch (productLine)
            {
                case EsxServerProductLine.Esx:
                    {
                        if (version.Major < 4)
                        {
                            // Releases before 4 get a zero minimum. AssertMinSupportedBuild
                            // rejects it because Revision is not positive, and the message names
                            // ESX 4.0 Update 4.
                            return new EsxServerVersionInfo
                            {
                                MinSupportedVersion = new Version(0, 0, 0, 0),
                                MinSupportedBuildName = "ESX 4.0 Update 4 build-504850",
                                ProductLine = EsxServerProductLine.Esx
                            };
                        }

                        // ESX 4.0 and 4.1 need at least the named update builds, for example build
                        // 504850 for 4.0.
                        if (version.Major == 4 && version.Minor == 0)
                        {
                            return new EsxServerVersionInfo
                            {
                                MinSupportedVersion = new Version(4, 0, 0, 504850),
                                MinSupportedBuildName = "ESX 4.0 Update 4 build-504850",
                                ProductLine = EsxServerProductLine.Esx
                            };
                        }

                        if (version.Major == 4 && version.Minor == 1)
                        {
                            return new EsxServerVersionInfo
                            {
                                MinSupportedVersion = new Version(4, 1, 0, 800380),
                                MinSupportedBuildName = "ESX 4.1 Update 3 build-800380",
                                ProductLine = EsxServerProductLine.Esx
                            };
                        }

                        // ESX 4.2 or later, including 5.x, leaves the switch and falls through to
                        // the Unknown-line result at the end.
                        break;
                    }


                case EsxServerProductLine.Esxi:
                    {
                        if (version.Major < 4)
                        {
                            return new EsxServerVersionInfo 
                            {
                                MinSupportedVersion = new Version(0, 0, 0, 0),
                                MinSupportedBuildName = "ESXi 4.0 Update 4 build-504850",
                                ProductLine = EsxServerProductLine.Esxi
                            };
                        }

                        if (version.Major == 4 && version.Minor == 0)
                        {
                            return new EsxServerVersionInfo 
                            {
                                MinSupportedVersion = new Version(4, 0, 0, 504850),
                                MinSupportedBuildName = "ESXi 4.0 Update 4 build-504850",
                                ProductLine = EsxServerProductLine.Esxi
                            };
                        }

                        if (version.Major == 4 && version.Minor == 1)
                        {
                            return new EsxServerVersionInfo
                                       {
                                           MinSupportedVersion = new Version(4, 1, 0, 800380),
                                           MinSupportedBuildName = "ESXi 4.1 Update 3 build-800380",
                                           ProductLine = EsxServerProductLine.Esxi
                                       };
                        }

                        // For ESXi 5.0 and later, the minimum is the server's own version with the
                        // build as Revision, so the build comparison passes for any positive build
                        // and only the major-version cap applies.
                        return new EsxServerVersionInfo
                        {
                             MinSupportedVersion = Version.Parse(string.Join(".", version.Major, version.Minor, version.Build, version.Revision)),
                             MinSupportedBuildName = _esxConnection.ServiceContent.about.fullName,
                             ProductLine = EsxServerProductLine.Esxi
                        };
                    }
            }

            // Other product lines, and ESX outside 4.0 and 4.1, take the server's version with
            // about.build as Revision and ProductLine Unknown.
            return new EsxServerVersionInfo
            {
                 MinSupportedVersion= Version.Parse(string.Join(".", version.Major, version.Minor, version.Build, _esxConnection.ServiceContent.about.build)),
                 MinSupportedBuildName = _esxConnection.ServiceContent.about.fullName,
                 ProductLine = EsxServerProductLine.Unknown
            };
        }

        private void AssertMinSupportedBuild(EsxServerVersionInfo versionInfo)
        {
            // Convert.ToInt32 throws FormatException for a non-numeric build, and Connect wraps
            // that as a connection error.
            var buildVersion = Convert.ToInt32(_esxConnection.ServiceContent.about.build, CultureInfo.InvariantCulture);
            // For example, ESX 4.1 build 700000 fails against 800380, while build 800380 or later
            // passes. A zero or negative minimum revision always fails.
            if (buildVersion < versionInfo.MinSupportedVersion.Revision ||
                versionInfo.MinSupportedVersion.Revision <= 0)
            {
                string message = SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.ErrorServerNotSupported, _esxConnection.ServiceContent.about.fullName, versionInfo.MinSupportedBuildName);
                throw new VcenterException(message);
            }

            // Versions newer than the last tested major are refused even when their build is
            // acceptable.
            if (EsxServerVersion.Major > EsxiLastTestedMajorVersion) 
            {
                string message = SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.EsxMagorVersionNotTested, EsxServerVersion.Major);
                throw new VcenterException(message);
            }
        }

        private void ValidateEsxiMinSupportedWindowsVersion(EsxVirtualMachineLocation location, VirtualMachineParameters parameters)
        {
            string message;
            OperatingSystemFamily osFamily = parameters.OperatingSystemFamily;
            // By default the comparison uses VersionInfo.MinSupportedVersion, which for ESXi 5.x
            // and later is the server's own version.
            Version esxVersion = VersionInfo.MinSupportedVersion;
            string fullName = _esxConnection.ServiceContent.about.fullName;
            if (ServerConfiguration.IsVcenter)
            {
                // On vCenter, the host with the lowest ProductVersion in the target compute
                // resource decides. Hosts without a version are ignored, and if none has one the
                // default stays.
                EsxComputeResource computeResource = ComputeResources.FirstOrDefault(x => x.Id == location.ComputeResourceId);
                if (computeResource != null && computeResource.HostSystems != null)
                {
                    IEsxHostSystem hostSystem =
                        computeResource.HostSystems.Where(x => x.ProductVersion != null)
                                       .OrderBy(x => x.ProductVersion)
                                       .FirstOrDefault();

                    if (hostSystem != null)
                    {
                        esxVersion = hostSystem.ProductVersion;
                        fullName = hostSystem.FullName;
                    }
                }
            }

            // For example, a Windows8_64 guest on a host at 5.0.0.800000 fails because its
            // revision is below 821926. Families not listed in these three checks are not checked.
            if ((osFamily == OperatingSystemFamily.Windows8_32 || osFamily == OperatingSystemFamily.Windows8_64)
                    && esxVersion < EsxiMinSupportedWindows8AndWindowsServer2012Version.MinSupportedVersion)
            {
                message = SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.EsxServerNotSupportThisWindows, fullName, parameters.OperatingSystemFamily.GetDescription(), EsxiMinSupportedWindows8AndWindowsServer2012Version.MinSupportedBuildName);
                throw new VcenterException(message);
            }

            if ((osFamily == OperatingSystemFamily.Windows81_32 || osFamily == OperatingSystemFamily.Windows81_64)
                    && esxVersion < EsxiMinSupportedWindows81AndWindowsServer2012R2Version.MinSupportedVersion)
            {
                message = SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.EsxServerNotSupportThisWindows, fullName, parameters.OperatingSystemFamily.GetDescription(), EsxiMinSupportedWindows81AndWindowsServer2012R2Version.MinSupportedBuildName);
                throw new VcenterException(message);
            }

            if ((osFamily == OperatingSystemFamily.Windows10_32 || osFamily == OperatingSystemFamily.Windows10_64)
                    && esxVersion < EsxiMinSupportedWindows10AndWindowsServer2016Version.MinSupportedVersion)
            {
                message = SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.EsxServerNotSupportThisWindows, fullName, parameters.OperatingSystemFamily.GetDescription(), EsxiMinSupportedWindows10AndWindowsServer2016Version.MinSupportedBuildName);
                throw new VcenterException(message);
            }
        }

        private ManagedObjectReference TryCreateVirtualMachine(EsxVirtualMachineLocation location, VirtualMachineParameters parameters, 
            CancellationToken cancellationToken, IEsxDatacenter dc, IEsxComputeResource cr, IEsxResourcePool rp, bool isVirtualAppliance)
        {
            // FolderId is treated as a path of folder ids. If no folder is found, the datacenter's
            // root VM folder is used.
            IEsxFolder folder = FindFolderForDatacenter(dc.Id, location.FolderId, true);
            ManagedObjectReference folderReference = folder == null ? dc.VmFolderReference : folder.Mor;
 
            ManagedObjectReference taskMor;
            try
            {
                 taskMor = Query(service => service.CreateVM_Task(folderReference,
                                    EsxVirtualMachineConfiguration.CreateSpec(cr, parameters, location, isVirtualAppliance),
                                    rp.Mor,
                                    null));

                WaitForTaskCompletion(taskMor, null, cancellationToken);
            }
            catch (VcenterException vcenterException)
            {
                // Any VcenterException from create or wait triggers a check for a machine already
                // occupying the same location.
                _logger.DebugException(vcenterException, "Failed to create VM. Identifying if the non-unique location is a reason of the failure.");
                // The clone has its UUID cleared, so FindVM matches by name across all pools of
                // the compute resource.
                var uuidlessLocation = location.Clone();
                uuidlessLocation.Uuid = string.Empty;
                var vmWithTheSameLocation = FindVM(uuidlessLocation);

                if (vmWithTheSameLocation == null)
                {
                    throw;
                }

                _logger.Debug ("Replacing VM \"{0}\".", vmWithTheSameLocation.Name);
                // The existing machine with that name is destroyed and creation is tried once
                // more; a second failure propagates.
                DeleteVM(vmWithTheSameLocation, cancellationToken);

                taskMor = Query(service => service.CreateVM_Task(folderReference,
                    EsxVirtualMachineConfiguration.CreateSpec(cr, parameters, location, isVirtualAppliance),
                    rp.Mor,
                    null));

                WaitForTaskCompletion(taskMor, null, cancellationToken);
            }
           
            return taskMor;
        }

        private ManagedObjectReference CreateVirtualMachineFromConfigurationFile(EsxVirtualMachineLocation location, VirtualMachineConfigurationFileCollection configurationFiles, IEsxDatacenter dc, IEsxResourcePool rp, CancellationToken cancellationToken)
        {
            var esxConfigurationFiles = configurationFiles.Cast<EsxVirtualMachineConfigurationFile>();

            // ValidateEsxVirtualMachineLocation has already checked both ids, so Single finds them
            // here.
            var datastoreName = Datastores.Single(x => x.Id == location.DatastoreId).Name;
            var datacenterName = Datacenters.Single(x => x.Id == location.DatacenterId).Name;

            var virtualMachineName = location.Name;
            var folder = FindFolderForDatacenter(dc.Id, location.FolderId, true);
            try
            {
                // Upload failures are converted to VirtualMachineCreationFromFileFailedException,
                // which CreateVirtualMachineInternal catches before falling back to a fresh spec.
                UploadConfigurationFiles(esxConfigurationFiles, datacenterName, datastoreName, virtualMachineName, location.CreationDetails, cancellationToken);
            }
            catch (ConfigurationFileUploadFailedException exception)
            {
                throw new VirtualMachineCreationFromFileFailedException("Failed to upload virtual machine configuration files", exception);
            }

            var registerTaskReference = RegisterVirtualMachineFromFile(dc, rp, virtualMachineName, datastoreName, folder, cancellationToken);
            return registerTaskReference;
        }

        private void UploadConfigurationFiles(IEnumerable<EsxVirtualMachineConfigurationFile> configurationFiles, string dataCenterName, string datastoreName, string virtualMachineName, EsxVirtualMachineCreationDetails creationDetails, CancellationToken cancellationToken)
        {
            // The vmx file is required and uploaded first. The nvram file is optional and goes to
            // the same VM folder.
            var savedVmxFile = configurationFiles.FirstOrDefault(file => file.FileType == EsxConfigurationFileType.Vmx);
            if (savedVmxFile == null)
            {
                throw new ConfigurationFileUploadFailedException("Vmx file is missing in configuration files collection");
            }

            UploadVmxFile(dataCenterName, datastoreName, virtualMachineName, savedVmxFile, creationDetails, cancellationToken);

            var savedNvramFile = configurationFiles.FirstOrDefault(file => file.FileType == EsxConfigurationFileType.Nvram);
            if (savedNvramFile != null)
            {
                UploadNvramFile(dataCenterName, datastoreName, virtualMachineName, savedNvramFile, cancellationToken);
            }
        }

        private void UploadNvramFile(string dataCenterName, string datastoreName, string virtualMachineName, EsxVirtualMachineConfigurationFile savedNvramFile, CancellationToken cancellationToken)
        {
            var nvramFileName = GetNvramFileName(virtualMachineName);
            try
            {
                // Task.Wait wraps any failure, cancellation included, in AggregateException, which
                // is converted to the upload exception.
                var uploadNvramFileTask = Connection.UploadFile(dataCenterName, datastoreName, nvramFileName, savedNvramFile.Data, cancellationToken);
                uploadNvramFileTask.Wait();
            }
            catch (AggregateException exception)
            {
                throw new ConfigurationFileUploadFailedException("Nvram file upload failed", exception);
            }
        }

        private void UploadVmxFile(string dataCenterName, string datastoreName, string virtualMachineName, EsxVirtualMachineConfigurationFile savedVmxFile, EsxVirtualMachineCreationDetails creationDetails, CancellationToken cancellationToken)
        {
            // The vmx content is rewritten in memory before upload; the stored configuration file
            // is not changed.
            var preparedVmxFileContent = PrepareVmxFileForExport(savedVmxFile, virtualMachineName, creationDetails);

            var vmxFileName = GetVmxFileName(virtualMachineName);
            try
            {
                var uploadVmxFileTask = Connection.UploadFile(dataCenterName, datastoreName, vmxFileName, preparedVmxFileContent, cancellationToken);
                uploadVmxFileTask.Wait();
            }
            catch (AggregateException exception)
            {
                throw new ConfigurationFileUploadFailedException("Vmx file upload failed", exception);
            }
        }

        private static byte[] PrepareVmxFileForExport(EsxVirtualMachineConfigurationFile savedVmxFile, string virtualMachineName, EsxVirtualMachineCreationDetails creationDetails)
        {
            var vmxFile = new VmxFile(savedVmxFile.Data);
            // An invalid vmx throws ConfigurationFileUploadFailedException, which the caller chain
            // also turns into a fallback.
            if (!vmxFile.IsValid)
            {
                throw new ConfigurationFileUploadFailedException("Vmx file is not valid");
            }

            // New MAC addresses and a new UUID are requested only when the creation details ask
            // for them; otherwise the saved identity is kept.
            var uuidAction = creationDetails.GenerateNewMacAddressAndUuid 
                ? VmxFile.UuidAction.Regenerate 
                : VmxFile.UuidAction.Keep;
            if (creationDetails.RemoveRapidRecoveryKeys)
            {
                vmxFile.RemoveRapidRecoveryKeys();
            }

            // The UUID action is set after the optional key removal. All disk entries are then
            // removed and the VM name replaced with the target name.
            vmxFile.SetUuidAction(uuidAction);
            vmxFile.RemoveAllDisks();
            vmxFile.ChangeVmName(virtualMachineName);
            return vmxFile.GetContentBytes();
        }


        private ManagedObjectReference RegisterVirtualMachineFromFile(IEsxDatacenter dc, IEsxResourcePool rp, string virtualMachineName, string datastoreName, IEsxFolder folder, CancellationToken cancellationToken)
        {
            var vmxFileName = GetVmxFileName(virtualMachineName);
            // The datastore path has no space after the bracket, so datastore "ds1" and VM "web"
            // give "[ds1]web/web.vmx".
            var virtualMachinepathName = string.Format(CultureInfo.InvariantCulture, "[{0}]{1}", datastoreName, vmxFileName);
            var folderReference = folder == null ? dc.VmFolderReference : folder.Mor;
            try
            {
                // The VM is registered as a normal machine, not a template, in the chosen folder
                // and pool, with no specific host.
                var registerTaskReference = Query(service => service.RegisterVM_Task(folderReference,
                    virtualMachinepathName,
                    virtualMachineName,
                    false,
                    rp.Mor,
                    null));

                WaitForTaskCompletion(registerTaskReference, null, cancellationToken);
                return registerTaskReference;
            }
            catch (VcenterException exception)
            {
                // A failed registration is converted so that CreateVirtualMachineInternal falls
                // back to a fresh spec.
                throw new VirtualMachineCreationFromFileFailedException("Failed to register virtual machine", exception);
            }
        }
        
        private static string GetVmxFileName(string virtualMachineName)
        {
            // The file sits in a folder named after the VM, so "web" gives "web/web.vmx".
            var vmxFileName = string.Format(CultureInfo.InvariantCulture, "{0}/{1}.vmx", virtualMachineName, virtualMachineName);
            return vmxFileName;
        }

        private static string GetNvramFileName(string virtualMachineName)
        {
            // Uses the same layout as the vmx name, so "web" gives "web/web.nvram".
            string nvramFileName = string.Format(CultureInfo.InvariantCulture, "{0}/{1}.nvram", virtualMachineName, virtualMachineName);
            return nvramFileName;
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// Polls every registered EsxServer from one background task. RegisterServer adds servers
        /// to _pendingEntries under _lock, and the worker merges them into _entries after each
        /// round, so _entries is read and changed only on the worker thread. The task ends by
        /// itself when nothing is registered, and RegisterServer starts a new one when needed.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Why so?")]
        private class WaitingForUpdatesContainer
        {
            #region Static Fields

            private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

            #endregion

            #region Fields

            /// <summary>
            /// Entries are ordered and deduplicated by Entry.CompareTo, that is by server name
            /// ignoring case, so there is one entry per server name.
            /// </summary>
            private readonly SortedSet<Entry> _entries;
            private readonly SortedSet<Entry> _pendingEntries;
            private readonly object _lock;

            /// <summary>
            /// Cancelled by Stop and never replaced. StartNew with an already cancelled token does
            /// not run the worker.
            /// </summary>
            private readonly CancellationTokenSource _token;
            private Task _task;

            #endregion

            #region Constructors and Destructors
            public WaitingForUpdatesContainer()
            {
                _entries = new SortedSet<Entry>();
                _pendingEntries = new SortedSet<Entry>();
                _lock = new object();
                _token = new CancellationTokenSource();
            }

            #endregion

            #region Other Accessible Methods

            public void RegisterServer(EsxServer server)
            {
                lock (_lock)
                {
                    // A new worker is started when none exists or the previous one has finished in
                    // any way, including when it ended itself for lack of entries.
                    if (_task == null || _task.Status == TaskStatus.Faulted || _task.Status == TaskStatus.RanToCompletion || _task.Status == TaskStatus.Canceled)
                    {
                        _task = Task.Factory.StartNew(WaitForUpdatesTask, _token.Token);
                    }

                    var entry = new Entry()
                    {
                        Server = server,
                        OperationLock = new object()
                    };

                    // SortedSet.Add ignores a second pending entry with the same server name,
                    // keeping the first one until the next merge.
                    _pendingEntries.Add(entry);
                }
            }

            [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Stop should not throw")]
            public void Stop()
            {
                Task task;
                lock (_lock)
                {
                    // Setting _task to null under the lock tells RegisterServer that no worker is
                    // running.
                    _token.Cancel();
                    task = _task;
                    _task = null;
                }

                // The worker takes _lock to end its round, so it is waited for outside the lock.
                if (task != null)
                {
                    try
                    {
                        // The worker checks the token only at the top of its loop, so this can
                        // wait for a full round of GetUpdates calls plus the 10-second sleep.
                        task.Wait();
                    }
                    catch (Exception exception)
                    {
                        _logger.ErrorException(exception, "Failed to wait task");
                    }
                }
            }

            #endregion

            #region Other Non-Accessible Methods

            [SuppressMessage(
                "Microsoft.Design",
                "CA1031:DoNotCatchGeneralExceptionTypes",
                Justification = "Should not fail entire task")]
            private void WaitForUpdatesTask()
            {
                while (!_token.IsCancellationRequested)
                {
                    // Servers are polled one after another, so a slow WaitForUpdates call on one
                    // delays the rest. Stopped servers are skipped here and removed in the merge
                    // below.
                    foreach (var entry in _entries)
                    {
                        lock (entry.OperationLock)
                        {
                            if (entry.Server.Stopped)
                            {
                                continue;
                            }

                            try
                            {
                                // GetUpdates catches most errors itself; this catch keeps any
                                // remaining failure from ending the loop for the other servers.
                                entry.Server.GetUpdates();
                            }
                            catch (Exception exception)
                            {
                                _logger.ErrorException(exception, "Failed to get updates from server '{0}'", entry.Server.Server);
                            }
                        }
                    }

                    // Rounds are 10 seconds apart, so a server registered now is polled in the
                    // next round at the earliest.
                    Thread.Sleep(TimeSpan.FromSeconds(10));

                    lock (_lock)
                    {
                        var pendingEntries = _pendingEntries.ToList();
                        foreach (var pendingEntry in pendingEntries)
                        {
                            lock (pendingEntry.OperationLock)
                            {                                
                                // A pending entry always leaves the pending set; a stopped server
                                // is simply dropped.
                                _pendingEntries.Remove(pendingEntry);
                                
                                if (pendingEntry.Server.Stopped)
                                {
                                    continue;
                                }
                                
                                // Remove followed by Add replaces an existing entry for the same
                                // server name, which SortedSet.Add alone would keep. A second
                                // instance for "esx1" thus takes over the slot of the first.
                                _entries.Remove(pendingEntry);
                                _entries.Add(pendingEntry);
                            }
                        }

                        var entries = _entries.ToList();
                        foreach (var entry in entries)
                        {
                            // Servers stopped since their last poll are removed here.
                            if (entry.Server.Stopped)
                            {
                                _entries.Remove(entry);
                            }
                        }


                        // With nothing left, the worker clears _task and exits while holding the
                        // lock. A concurrent RegisterServer therefore either adds its entry before
                        // this check or starts a new worker after it.
                        if (!_entries.Any() && !_pendingEntries.Any())
                        {
                            _task = null;
                            break;
                        }
                    }
                }
            }

            #endregion

            #region Nested Types

            /// <summary>
            /// The sets judge equality only through CompareTo, which compares Server host names
            /// ignoring case, so two EsxServer instances for the same host are treated as one
            /// entry.
            /// </summary>
            private class Entry : IComparable<Entry>, IComparable
            {
                #region Public Properties

                public EsxServer Server { get; set; }

                public object OperationLock { get; set; }

                #endregion

                #region Other Accessible Methods

                public int CompareTo(Entry other)
                {
                    // A null other sorts first. A null Server.Server on either side is handled by
                    // string.Compare, which orders null before any name.
                    if (other == null)
                    {
                        return 1;
                    }

                    return string.Compare(Server.Server, other.Server.Server, StringComparison.OrdinalIgnoreCase);
                }

                public int CompareTo(object obj)
                {
                    // Any object that is not an Entry compares as greater than null and is handled
                    // the same way.
                    var other = obj as Entry;
                    if (other == null)
                    {
                        return 1;
                    }

                    return CompareTo(other);
                }

                #endregion
            }

            #endregion
        }

        #endregion
    }
}
