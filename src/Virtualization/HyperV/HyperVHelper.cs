/*
 * Queries Hyper-V through WMI to locate virtual machines by id, name, configuration location or
 * BIOS serial number, and to read their generation, configuration version and guest key-value
 * exchange items. It also lists local VMs merged with failover-cluster data, collects shared
 * virtual disks grouped by disk id, and attaches a network adapter to a virtual switch. Most
 * lookups build a WQL string with EscapeWqlString, run it on the connection's Wmi object and keep
 * the last object the callback receives, or null when none arrives. Location and serial-number
 * lookups first find one settings object, derive the VM id from it and then fetch the matching
 * Msvm_ComputerSystem, disposing the intermediate objects in finally blocks. The connection's
 * HyperVVersion picks which lookup variant runs.
 */
namespace Replay.Common.Implementation.Virtualization.HyperV
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Management;
    using System.Text.RegularExpressions;

    using Contracts.HyperV.Protection.V2012;
    using Contracts.Metadata;
    using Contracts.Metadata.Storage;
    using Contracts.Metadata.System;
    using Contracts.Virtualization.HyperV;
    using Contracts.Virtualization.HyperV.Protection;
    using Contracts.Virtualization.HyperV.Protection.V2008;
    using Contracts.WmiApi;
    using Contracts.WmiApi.Services;
    using Contracts.Win32Api;

    using Implementation.Cluster.FailoverCluster;
    using Implementation.Utilities.CollectionAlgorithms;
    using Implementation.Virtualization.HyperV.Protection;
    using Implementation.WmiApi;

    using Localization.Base.Contracts;
    using Logging;

    using Microsoft.Win32;

    /// <summary>
    /// Holds no per-call state: the only instance state is the Win32 wrapper, the WMI wrapper
    /// factory and a lazily computed core count, so one instance can serve many connections.
    /// </summary>
    public class HyperVHelper : IHyperVHelper
    {
        /// <summary>
        /// Keeps only computer-system instances that have an InstallDate, which is what
        /// GetLocalVirtualMachinesSummaries lists; every row must still pass the GUID check on
        /// Name.
        /// </summary>
        private const string LocalVmsQuery = "select * from Msvm_ComputerSystem where InstallDate != NULL";

        /// <summary>
        /// Selects only the three properties GetClusterVirtualMachinesSummaries reads;
        /// PrivateProperties is an embedded object whose VmID supplies the key matched against
        /// local VM ids.
        /// </summary>
        private const string ClusterVmsQuery = "select PrivateProperties, OwnerGroup, OwnerNode from MSCluster_Resource where Type = 'Virtual Machine'";

        /// <summary>
        /// Matches disk-image allocation settings that support persistent reservations, which
        /// GetSharedVirtualDisks treats as shared-disk candidates.
        /// </summary>
        private const string SharedVhdxQuery = "select * from Msvm_StorageAllocationSettingData where PersistentReservationsSupported = 'True' and ElementName = 'Hard Disk Image'";

        /// <summary>
        /// Key-value exchange item name whose Data becomes the summary HostName for running VMs.
        /// </summary>
        private const string FullyQualifiedDomainName = "FullyQualifiedDomainName";

        /// <summary>
        /// Key-value exchange item name whose Data is parsed as a Version and compared against the
        /// host's guest installer version.
        /// </summary>
        private const string IntegrationServicesVersion = "IntegrationServicesVersion";

        /// <summary>
        /// Opened under HKEY_LOCAL_MACHINE of the process's own machine, not the host behind a WMI
        /// connection.
        /// </summary>
        private const string GuestInstallerVersionRegistryPath = @"SOFTWARE\MICROSOFT\Windows NT\CurrentVersion\Virtualization\GuestInstaller\Version";

        private const string GuestInstallerKeyName = "Microsoft-Hyper-V-Guest-Installer";

        /// <summary>
        /// Shared by the static helpers, which is why it is static rather than injected.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IWin32 _win32;

        /// <summary>
        /// Summing cores across all processors is deferred until the first GetPhysicalCoresCount
        /// call and then cached for this instance's lifetime.
        /// </summary>
        private readonly Lazy<int> _numberOfPhysicalCores;

        private readonly IWmiWrapperFactory _wmiWrapperFactory;

        public HyperVHelper(IWin32 win32, IWmiWrapperFactory wmiWrapperFactory)
        {
            _win32 = win32;
            // The lambda captures the instance, so _win32 must be assigned before the first Value
            // read; assigning it on the previous line keeps that order.
            _numberOfPhysicalCores = new Lazy<int>(() => _win32.GetProcessors().Sum(p => p.NumberOfCores));
            _wmiWrapperFactory = wmiWrapperFactory;
        }

        /// <summary>
        /// Dispatches on the connection's version: Hyperv2012R2 and Hyperv2016 search
        /// Msvm_VirtualSystemSettingData by ConfigurationDataRoot, and any other value, including
        /// Unknown, searches the older global settings class by ExternalDataRoot.
        /// </summary>
        public ManagementObject FindExistingVirtualMachine(IHyperVWmiConnection hyperVWmiConnection, string location)
        {
            switch (hyperVWmiConnection.Version)
            {
                case HyperVVersion.Hyperv2012R2:
                case HyperVVersion.Hyperv2016:
                    return FindExistingVirtualMachineStaticV2(hyperVWmiConnection, location);
                default:
                    return FindExistingVirtualMachineStatic(hyperVWmiConnection, location);
            }
        }

        /// <summary>
        /// Only Hyperv2012R2 and Hyperv2016 connections are handled; any other version throws
        /// NotSupportedException before WMI is touched.
        /// </summary>
        public ManagementObject FindExistingVirtualMachineByBiosSerialNumber(IHyperVWmiConnection hyperVWmiConnection, string biosSerialNumber)
        {
            switch (hyperVWmiConnection.Version)
            {
                case HyperVVersion.Hyperv2012R2:
                case HyperVVersion.Hyperv2016:
                    return FindExistingVirtualMachineByBiosSerialNumberV2(hyperVWmiConnection, biosSerialNumber);
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Maps the local operating system family, not that of a remote connection, to a Hyper-V
        /// version. WindowsServer2016 and WindowsServer2019 map to Hyperv2012R2, while their Core
        /// and Hyper-V editions and WindowsServer2022 map to Hyperv2016. Any unlisted family yields
        /// Unknown.
        /// </summary>
        public HyperVVersion GetHyperVVersion()
        {
            OperatingSystemFamily osFamily = _win32.GetVersionEx().OsFamily;
            switch (osFamily)
            {
                case OperatingSystemFamily.Windows2008:
                case OperatingSystemFamily.Windows2008R2:
                    return HyperVVersion.Hyperv2008;
                case OperatingSystemFamily.WindowsServer2012:
                case OperatingSystemFamily.WindowsServer2012R2:
                    return HyperVVersion.Hyperv2012;
                case OperatingSystemFamily.WindowsServer2016:
                case OperatingSystemFamily.WindowsServer2019:
                    return HyperVVersion.Hyperv2012R2;
                case OperatingSystemFamily.WindowsServer2016_Core:
                case OperatingSystemFamily.WindowsHyperV2016:
                case OperatingSystemFamily.WindowsServer2019_Core:
                case OperatingSystemFamily.WindowsHyperV2019:
                case OperatingSystemFamily.WindowsServer2022:
                    return HyperVVersion.Hyperv2016;
                default:
                    return HyperVVersion.Unknown;
            }
        }

        /// <summary>
        /// Reads the lazy value, so the processor query runs once per instance and later calls
        /// return the cached sum.
        /// </summary>
        public int GetPhysicalCoresCount()
        {
            return _numberOfPhysicalCores.Value;
        }

        /// <summary>
        /// Returns only VMs found by the local query; cluster VMs with no local match are not
        /// added, and matched ones keep their local Name while gaining cluster ResourceType and
        /// OwnerNode.
        /// </summary>
        public IEnumerable<HyperVVirtualMachineSummary> GetVirtualMachinesSummaries(IHyperVWmiConnection hyperVWmiConnection)
        {
            var virtualMachinesSummaries = new List<HyperVVirtualMachineSummary>();

            var localvirtualMachinesSummaries = GetLocalVirtualMachinesSummaries(hyperVWmiConnection);
            virtualMachinesSummaries.AddRange(localvirtualMachinesSummaries);

            // Null when the cluster service is not running or cannot be queried, in which case the
            // local summaries are returned unchanged.
            var wmiWrapper = this.CreateClusterRootWmiWrapper(hyperVWmiConnection);
            if (wmiWrapper != null)
            {
                // Materialised once so the per-VM FirstOrDefault below scans an array instead of
                // re-running the cluster query.
                var clusterVirtualMachinesSummaries = GetClusterVirtualMachinesSummaries(wmiWrapper).ToArray();

                foreach (var vm in virtualMachinesSummaries)
                {
                    // Matches on Id; if two cluster entries share an id, the first one wins.
                    var clusterVm = clusterVirtualMachinesSummaries.FirstOrDefault(cvm => cvm.Id == vm.Id);
                    if (clusterVm != null)
                    {
                        vm.ResourceType = clusterVm.ResourceType;
                        vm.OwnerNode = clusterVm.OwnerNode;
                    }
                }
            }

            return virtualMachinesSummaries;
        }

        public ICollection<KvpExchangeDataItem> GetGuestIntrinsicExchangeItems(IHyperVWmiConnection hyperVWmiConnection, ManagementObject virtualMachine)
        {
            // The doubled braces in the format string produce literal braces around the VM's WMI
            // path, as WQL associator syntax requires.
            var query = string.Format(CultureInfo.InvariantCulture, "Associators of {{{0}}} Where AssocClass=Msvm_SystemDevice ResultClass=Msvm_KvpExchangeComponent", virtualMachine.Path);

            ManagementObject kvpExchangeComponent = null;
            // If the association yields several components the last one is kept; the 'as' cast
            // leaves null for anything that is not a ManagementObject.
            hyperVWmiConnection.Wmi.ExecuteQuery(query, managementObject => kvpExchangeComponent = managementObject as ManagementObject);

            var kvpExchangeItems = new List<KvpExchangeDataItem>();
            // A VM without a key-value exchange component yields an empty list rather than null,
            // so callers can run FirstOrDefault directly.
            if (kvpExchangeComponent == null)
            {
                return kvpExchangeItems;
            }

            // The property can be absent or null, for example while the guest has not reported
            // data; the 'as' cast then gives null and the list stays empty.
            var kvpExchangeItemsArray = kvpExchangeComponent["GuestIntrinsicExchangeItems"] as string[];
            if (kvpExchangeItemsArray != null)
            {
                // Each raw item is parsed by the KvpExchangeDataItem constructor, which exposes
                // the Name and Data that callers filter on.
                kvpExchangeItems.AddRange(kvpExchangeItemsArray.Select(i => new KvpExchangeDataItem(i)));
            }

            return kvpExchangeItems;
        }

        public ManagementObject FindVirtualMachineById(IHyperVWmiConnection hyperVWmiConnection, string id)
        {
            // Name on Msvm_ComputerSystem holds the VM id; quotes and backslashes in the id are
            // escaped so they cannot end the WQL literal.
            var query = string.Format(CultureInfo.InvariantCulture, "select * from Msvm_ComputerSystem where Name = '{0}'", EscapeWqlString(id));

            ManagementObject result = null;
            // Returns the last matching object or null; the hard cast throws InvalidCastException
            // if the callback gets a non-ManagementObject.
            hyperVWmiConnection.Wmi.ExecuteQuery(query, managementObject => result = (ManagementObject)managementObject);

            return result;
        }

        public ManagementObject FindVirtualMachineByName(IHyperVWmiConnection hyperVWmiConnection, string name)
        {
            // ElementName is the display name and is not unique, so with duplicate names the last
            // object returned by the query is the one kept.
            var query = string.Format(CultureInfo.InvariantCulture, "select * from Msvm_ComputerSystem where ElementName = '{0}'", EscapeWqlString(name));

            ManagementObject result = null;
            hyperVWmiConnection.Wmi.ExecuteQuery(query, managementObject => result = (ManagementObject)managementObject);

            return result;
        }

        public string GetOwnerNodeForVirtualMachine(string id)
        {
            // Connects to the cluster namespace of the local machine only, independent of any
            // Hyper-V connection.
            var clusterWmi = new Implementation.WmiApi.Wmi(@"\root\MSCluster", AuthenticationLevel.Default);
            clusterWmi.Connect();

            // PrivateProperties.VmID filters on the embedded object's property inside the WQL
            // WHERE clause.
            var query = string.Format(CultureInfo.InvariantCulture, "Select * from MSCluster_Resource where Type = 'Virtual Machine' and PrivateProperties.VmID = '{0}'", EscapeWqlString(id));

            // Starts as an empty string, which is what callers get when no cluster resource
            // matches the id.
            string result = string.Empty;

            clusterWmi.ExecuteQuery(query, managementObject => result = managementObject.ToStringSafe("OwnerNode"));

            return result;
        }

        /// <summary>
        /// Null connection or empty id returns Unknown here instead of reaching the throw inside
        /// FindVirtualMachineGenerationType.
        /// </summary>
        public HyperVVirtualMachineGenerationType GetVirtualMachineGenerationType(IHyperVWmiConnection hyperVWmiConnection, string virtualMachineId)
        {
            if (hyperVWmiConnection == null || string.IsNullOrEmpty(virtualMachineId))
            {
                return HyperVVirtualMachineGenerationType.Unknown;
            }

            return FindVirtualMachineGenerationType(hyperVWmiConnection, virtualMachineId);
        }

        /// <summary>
        /// Null connection or empty id returns an empty string, as does a VM with no settings
        /// object or no Version property.
        /// </summary>
        public string GetVirtualMachineVersion(IHyperVWmiConnection hyperVWmiConnection, string virtualMachineId)
        {
            if (hyperVWmiConnection == null || string.IsNullOrEmpty(virtualMachineId))
            {
                return string.Empty;
            }

            var query = string.Format(
                CultureInfo.InvariantCulture,
                "SELECT * FROM Msvm_VirtualSystemSettingData WHERE ConfigurationID = '{0}'",
                EscapeWqlString(virtualMachineId));

            // ToList materialises every result so the finally block can dispose all of them,
            // including when the duplicate check throws.
            var virtualMachines = hyperVWmiConnection.Wmi.ExecuteQuery(query, item => item).ToList();
            try
            {
                if (!virtualMachines.Any())
                {
                    return string.Empty;
                }

                // More than one settings object with the same ConfigurationID makes the version
                // ambiguous, so an exception is thrown rather than picking one.
                if (virtualMachines.Count() > 1)
                {
                    throw new InvalidOperationException(
                    SafeFormatter.Format(
                        VirtualizationLocalization.Culture,
                        VirtualizationLocalization.MoreThanOneVmWithLocationFounded,
                        virtualMachineId));
                }

                var version = string.Empty;
                var virtualMachine = virtualMachines.First();
                // The Version property is checked first because indexing a missing property on a
                // ManagementObject throws.
                if (virtualMachine.Properties.Cast<PropertyData>().Any(property => property.Name == "Version"))
                {
                    version = (string)virtualMachine["Version"];
                }

                return version;
            }
            finally
            {
                // Disposal happens after the returned string has been read, so the value stays
                // valid for the caller.
                foreach (var item in virtualMachines)
                {
                    item?.Dispose();
                }
            }
        }

        public IEnumerable<SharedVhdx> GetSharedVirtualDisks(IHyperVWmiConnection hyperVWmiConnection)
        {
            var sharedDisks = new List<SharedVhdx>();
            // Each settings object is disposed by the using block inside the loop, including
            // objects skipped by continue.
            var resourceAllocationSettingDataSet = hyperVWmiConnection.Wmi.ExecuteQuery(SharedVhdxQuery, item => (ManagementObject)item).ToList();

            foreach (var resourceAllocationSettingData in resourceAllocationSettingDataSet)
            {
                using (resourceAllocationSettingData)
                {
                    var virtualMachineId = string.Empty;

                    var hostResourceArray = resourceAllocationSettingData.GetPropertyValue("HostResource") as string[];
                    // Only the first host resource path is used as the disk path and as the
                    // argument to GetVirtualHardDiskSettingData.
                    var virtualDiskPath = hostResourceArray.First();

                    // The image management service object is fetched again for each disk.
                    var imageManagementService = hyperVWmiConnection.Wmi.FindManagementObject("Msvm_ImageManagementService");

                    var methodParameters = hyperVWmiConnection.Wmi.GetMethodParameters(imageManagementService, "GetVirtualHardDiskSettingData");
                    hyperVWmiConnection.Wmi.FillInvocationParameters(methodParameters, new Dictionary<string, object> { { "Path", virtualDiskPath } });

                    var methodResult = hyperVWmiConnection.Wmi.InvokeObject(imageManagementService, "GetVirtualHardDiskSettingData", methodParameters); 

                    var diskId = Guid.Empty;
                    var diskFormat = VirtualHardDiskFormat.VHD;

                    // A non-zero return value leaves diskId as Guid.Empty and format as VHD, so
                    // every disk whose query fails is grouped under the same empty id by
                    // AddOrUpdateSharedDisk.
                    if (Convert.ToInt16(methodResult["ReturnValue"], CultureInfo.InvariantCulture) == 0)
                    {
                        // SettingData is an embedded-instance text that the 2012 parser turns into
                        // the disk id and format.
                        string virtualHardDiskSettingData = methodResult["SettingData"].ToString();
                        var virtualHardDiskSettingDataParser = new HyperV2012V1VirtualHardDiskSettingDataParser();
                        VirtualHardDiskInfo diskInfo = virtualHardDiskSettingDataParser.Parse(virtualHardDiskSettingData);
                        diskId = diskInfo.VirtualDiskId;
                        diskFormat = diskInfo.Format;
                    }

                    // SVHD isn't protectable
                    if (diskFormat == VirtualHardDiskFormat.VHDSet)
                    {
                        // Skipped before the VM association query runs, so VHD Set files never
                        // reach the result list.
                        continue;
                    }

                    var query = string.Format(CultureInfo.InvariantCulture, "Associators of {{{0}}} Where ResultClass=Msvm_VirtualSystemSettingData", resourceAllocationSettingData.Path);

                    // Associates the allocation settings with its VM settings; with several
                    // associated objects the last ConfigurationID wins, and with none the id stays
                    // empty.
                    hyperVWmiConnection.Wmi.ExecuteQuery(query, managementObject => virtualMachineId = managementObject.ToStringSafe("ConfigurationID"));

                    var sharedDisk = new SharedVhdx
                    {
                        VirtualDiskId = diskId,
                        VirtualDiskPath = virtualDiskPath,
                        VirtualHardDiskFormat = diskFormat
                    };

                    // Disks sharing a VirtualDiskId are merged, so the same disk attached to two
                    // VMs yields one SharedVhdx listing both VM ids.
                    AddOrUpdateSharedDisk(sharedDisks, sharedDisk, virtualMachineId);
                }
            }

            return sharedDisks;
        }

        public void AttachAdapterToNetwork(IHyperVWmiConnection hyperVWmiConnection, string networkName, ManagementObject syntheticAdapter, ManagementObject virtualSystemSettingData)
        {
            // An empty network name is not an error: the adapter is simply left disconnected and
            // the method returns after a debug log.
            if (networkName.IsNullOrEmpty())
            {
                _logger.Debug("Network name is null or empty. Adapter will not be connected to any network");
                return;
            }

            try
            {
                // Both objects are disposed after ConnectAdapterToSwitch returns; GetVirtualSwitch
                // throws InvalidOperationException when the switch is missing, which lands in the
                // catch below.
                using (var virtualSwitch = GetVirtualSwitch(hyperVWmiConnection, networkName))
                using (var connectionSetting = GetNetworkAdapterDefaultAllocationSettings(hyperVWmiConnection))
                {
                    ConnectAdapterToSwitch(
                        hyperVWmiConnection,
                        virtualSystemSettingData,
                        syntheticAdapter,
                        connectionSetting,
                        virtualSwitch);
                }
            }
            catch (InvalidOperationException e)
            {
                var message = string.Format(CultureInfo.InvariantCulture, "Failed to connect network adapter '{0}' to network '{1}'", syntheticAdapter, networkName);
                _logger.WarnException(e, message);
            }
        }

        /// <summary>
        /// Throws InvalidOperationException with a localized message when no switch has that
        /// ElementName; with several matches the first one is returned.
        /// </summary>
        public ManagementObject GetVirtualSwitch(IHyperVWmiConnection hyperVWmiConnection, string virtualSwitchName)
        {
            var query = string.Format(
                CultureInfo.InvariantCulture,
                "select * from Msvm_VirtualEthernetSwitch where ElementName = \"{0}\"",
                EscapeWqlString(virtualSwitchName));

            var virtualSwitch = hyperVWmiConnection.Wmi.ExecuteQuery(query, item => item).FirstOrDefault() as ManagementObject;

            if (virtualSwitch == null)
            {
                throw new InvalidOperationException(
                    SafeFormatter.Format(
                        VirtualizationLocalization.Culture,
                        VirtualizationLocalization.VirtualSwitchHasNotBeenFound,
                        virtualSwitchName));
            }

            return virtualSwitch;
        }

        private static string EscapeWqlString(string value)
        {
            // Backslashes are doubled first so the backslashes added for quotes are not doubled
            // again; for example a\b'c becomes a\\b\'c. A null input returns null without
            // throwing.
            return value?.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");
        }

        private static ManagementObject GetNetworkAdapterDefaultAllocationSettings(IHyperVWmiConnection hyperVWmiConnection)
        {
            // The resource type, subtype and null server are passed unchanged to
            // GetResourceAllocationSettingDataDefault, which returns the template object that
            // ConnectAdapterToSwitch fills in.
            ushort resourceType = 33;
            const string ResourceSubType = "Microsoft:Hyper-V:Ethernet Connection";
            const string Server = null;

            // Retrieve the default virtual network adapter ResourceAllocationSettingData object
            return hyperVWmiConnection.Wmi.GetResourceAllocationSettingDataDefault(resourceType, ResourceSubType, Server);
        }

        private static void ConnectAdapterToSwitch(
            IHyperVWmiConnection hyperVWmiConnection,
            ManagementObject virtualSystemSettingData,
            ManagementObject syntheticAdapter,
            ManagementObject connectionSetting,
            ManagementObject virtualSwitch)
        {
            // Parent and HostResource must be set before GetText below, because the serialized
            // text is taken from the object's current property values.
            connectionSetting["Parent"] = syntheticAdapter.Path.Path;
            connectionSetting["HostResource"] = new[] { virtualSwitch.Path.Path };

            ManagementObject virtualSystemManagementService = GetVirtualSystemManagementService(hyperVWmiConnection);

            var addResourceSettingParameter = virtualSystemManagementService.GetMethodParameters("AddResourceSettings");
            hyperVWmiConnection.Wmi.FillInvocationParameters(addResourceSettingParameter, new Dictionary<string, object>
            {
                { "AffectedConfiguration", virtualSystemSettingData.Path.Path },
                { "ResourceSettings", new[] { hyperVWmiConnection.Wmi.GetText(connectionSetting, TextFormat.CimDtd20) } },
            });

            // The result of AddResourceSettings is not inspected here; whatever InvokeObject does
            // with failures decides whether an error surfaces.
            hyperVWmiConnection.Wmi.InvokeObject(virtualSystemManagementService, "AddResourceSettings", addResourceSettingParameter);
        }

        private static ManagementObject GetVirtualSystemManagementService(IHyperVWmiConnection hyperVWmiConnection)
        {
            return hyperVWmiConnection.Wmi.FindManagementObject("Msvm_VirtualSystemManagementService");
        }

        /// <summary>
        /// Groups by VirtualDiskId: an existing entry gains the VM id, otherwise the new disk is
        /// added with the VM id as its first member. Guid.Parse requires a GUID string, so an empty
        /// VM id throws FormatException.
        /// </summary>
        private static void AddOrUpdateSharedDisk(List<SharedVhdx> sharedDisks, SharedVhdx sharedDisk, string virtualMachineId)
        {
            var storedSharedDisk = sharedDisks.FirstOrDefault(d => d.VirtualDiskId == sharedDisk.VirtualDiskId);
            if (storedSharedDisk != null)
            {
                storedSharedDisk.VirtualMachinesWithSharedVhdx.Add(Guid.Parse(virtualMachineId));
            }
            else
            {
                sharedDisk.VirtualMachinesWithSharedVhdx.Add(Guid.Parse(virtualMachineId));
                sharedDisks.Add(sharedDisk);
            }
        }

        private static ManagementObject FindExistingVirtualMachineStatic(IHyperVWmiConnection hyperVWmiConnection, string location)
        {
            if (string.IsNullOrEmpty(location))
            {
                // An empty location throws instead of running a query that would match every
                // settings object whose root is empty.
                throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.VirtualMachineLocationIsIncorrect, location));
            }

            var query = string.Format(CultureInfo.InvariantCulture, "select * from Msvm_VirtualSystemGlobalSettingData where ExternalDataRoot = '{0}'", EscapeWqlString(location));

            // All results are materialised so the finally block can dispose each one whatever path
            // the method exits by.
            var managementObjects = hyperVWmiConnection.Wmi.ExecuteQuery(query, item => item).ToList();
            try
            {
                if (!managementObjects.Any())
                {
                    return null;
                }

                // Two VMs stored under the same data root make the location ambiguous, so the
                // lookup throws rather than choosing one.
                if (managementObjects.Count() > 1)
                {
                    throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.MoreThanOneVmWithLocationFounded, location));
                }

                string virtualMachineId = null;
                var managementObject = managementObjects.First();

                if (managementObject != null)
                {
                    // Looks for any property carrying a qualifier named SystemName; when one
                    // exists, the SystemName property value is used as the VM id.
                    foreach (PropertyData property in managementObject.Properties)
                    {
                        var qualifier = property.Qualifiers.OfType<QualifierData>().FirstOrDefault(m => m.Name == "SystemName");
                        if (qualifier != null)
                        {
                            virtualMachineId = (string)managementObject["SystemName"];
                            break;
                        }
                    }
                }

                if (virtualMachineId == null)
                {
                    // Fallback when no qualifier matched: the id is cut from InstanceID, so
                    // "Microsoft:ABC-123\GLOBAL" gives "ABC-123". Without a match, Groups[1].Value
                    // is an empty string.
                    var instanceId = (string)managementObject["InstanceID"];
                    var instanceIdMatch = Regex.Match(instanceId, @"Microsoft:([A-Za-z0-9\-]+)\\GLOBAL", RegexOptions.IgnoreCase);
                    virtualMachineId = instanceIdMatch.Groups[1].Value;
                }

                // The second query returns the VM's computer-system object, or null when nothing
                // has that Name.
                query = string.Format(CultureInfo.InvariantCulture, "select * from Msvm_ComputerSystem where Name = '{0}'", virtualMachineId);

                ManagementObject result = null;
                hyperVWmiConnection.Wmi.ExecuteQuery(query, managementObject2 => result = (ManagementObject)managementObject2);

                return result;
            }
            finally
            {
                foreach (var item in managementObjects)
                {
                    item?.Dispose();
                }
            }
        }

        private static HyperVVirtualMachineGenerationType FindVirtualMachineGenerationType(IHyperVWmiConnection hyperVWmiConnection, string virtualMachineId)
        {
            // Reachable only through direct private calls, since GetVirtualMachineGenerationType
            // already returns Unknown for an empty id.
            if (string.IsNullOrEmpty(virtualMachineId))
            {
                throw new InvalidOperationException(
                    SafeFormatter.Format(
                        VirtualizationLocalization.Culture,
                        VirtualizationLocalization.VirtualMachineHasNotBeenFound,
                        virtualMachineId));
            }

            var generationType = HyperVVirtualMachineGenerationType.Unknown;
            var query = string.Format(
                CultureInfo.InvariantCulture,
                "SELECT * FROM Msvm_VirtualSystemSettingData WHERE ConfigurationID = '{0}'",
                EscapeWqlString(virtualMachineId));

            // The list is disposed in the finally block after the sub-type string has been copied
            // out, so the returned enum does not depend on live WMI objects.
            var virtualMachines = hyperVWmiConnection.Wmi.ExecuteQuery(query, item => item).ToList();
            try
            {
                if (!virtualMachines.Any())
                {
                    return HyperVVirtualMachineGenerationType.Unknown;
                }

                if (virtualMachines.Count() > 1)
                {
                    throw new InvalidOperationException(
                    SafeFormatter.Format(
                        VirtualizationLocalization.Culture,
                        VirtualizationLocalization.MoreThanOneVmWithLocationFounded,
                        virtualMachineId));
                }

                var virtualSystemSubType = string.Empty;
                var virtualMachine = virtualMachines.First();
                // Checking the property's presence avoids the exception that indexing a missing
                // property would raise; a missing property falls through to Unknown.
                if (virtualMachine.Properties.Cast<PropertyData>().Any(property => property.Name == "VirtualSystemSubType"))
                {
                    virtualSystemSubType = (string)virtualMachine["VirtualSystemSubType"];
                }

                // Only sub-types ending in 1 and 2 map to generation one and two; any other
                // string, including an empty one, yields Unknown.
                switch (virtualSystemSubType)
                {
                    case "Microsoft:Hyper-V:SubType:1":
                        generationType = HyperVVirtualMachineGenerationType.GenerationOne;
                        break;
                    case "Microsoft:Hyper-V:SubType:2":
                        generationType = HyperVVirtualMachineGenerationType.GenerationTwo;
                        break;
                    default:
                        generationType = HyperVVirtualMachineGenerationType.Unknown;
                        break;
                }
            }
            finally
            {
                foreach (var item in virtualMachines)
                {
                    item?.Dispose();
                }
            }

            return generationType;
        }

        private static ManagementObject FindExistingVirtualMachineStaticV2(IHyperVWmiConnection hyperVWmiConnection, string location)
        {
            if (string.IsNullOrEmpty(location))
            {
                throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.VirtualMachineLocationIsIncorrect, location));
            }

            // Restricting to realized systems leaves out other settings objects of the same VM
            // that share its ConfigurationDataRoot, so one VM yields one row.
            var query = string.Format(CultureInfo.InvariantCulture, "select * from Msvm_VirtualSystemSettingData where ConfigurationDataRoot = \"{0}\" AND VirtualSystemType = \"{1}\"", EscapeWqlString(location), "Microsoft:Hyper-V:System:Realized");

            var managementObjects = hyperVWmiConnection.Wmi.ExecuteQuery(query, item => item).ToList();
            try
            {
                if (!managementObjects.Any())
                {
                    return null;
                }

                if (managementObjects.Count() > 1)
                {
                    throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.MoreThanOneVmWithLocationFounded, location));
                }

                string virtualMachineId;
                var managementObject = managementObjects.First();

                // Reads VirtualSystemIdentifier when the class exposes it and falls back to
                // parsing InstanceID otherwise.
                if (managementObject.Properties.Cast<PropertyData>().Any(property => property.Name == "VirtualSystemIdentifier"))
                {
                    virtualMachineId = (string)managementObject["VirtualSystemIdentifier"];
                }
                else
                {
                    var instanceId = (string)managementObject["InstanceID"];
                    // Unlike the older lookup, the GLOBAL suffix is optional: "Microsoft:ABC-123"
                    // and "Microsoft:ABC-123\GLOBAL" both give "ABC-123".
                    var instanceIdMatch = Regex.Match(instanceId, @"Microsoft:([A-Za-z0-9\-]+)(?:\\GLOBAL)?", RegexOptions.IgnoreCase);
                    virtualMachineId = instanceIdMatch.Groups[1].Value;
                }

                query = string.Format(CultureInfo.InvariantCulture, "select * from Msvm_ComputerSystem where Name = '{0}'", virtualMachineId);

                ManagementObject result = null;
                hyperVWmiConnection.Wmi.ExecuteQuery(query, managementObject2 => result = (ManagementObject)managementObject2);

                return result;
            }
            finally
            {
                foreach (var item in managementObjects)
                {
                    item?.Dispose();
                }
            }
        }

        private static ManagementObject FindExistingVirtualMachineByBiosSerialNumberV2(IHyperVWmiConnection hyperVWmiConnection, string biosSerialNumber)
        {
            // Also limited to realized systems, so one VM contributes one row for the serial
            // number.
            var query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM Msvm_VirtualSystemSettingData WHERE BIOSSerialNumber = '{0}' AND VirtualSystemType = '{1}'", EscapeWqlString(biosSerialNumber), "Microsoft:Hyper-V:System:Realized");

            var managementObjects = hyperVWmiConnection.Wmi.ExecuteQuery(query, item => item).ToList();
            try
            {
                if (!managementObjects.Any())
                {
                    return null;
                }

                // Duplicate serial numbers throw with a serial-specific message instead of the
                // location message used by the other lookups.
                if (managementObjects.Count() > 1)
                {
                    throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.MoreThanOneVmWithBiosSNFounded, biosSerialNumber));
                }

                string virtualMachineId;
                var managementObject = managementObjects.First();

                // Same id derivation as the location lookup: VirtualSystemIdentifier first, then
                // the InstanceID pattern with an optional GLOBAL suffix.
                if (managementObject.Properties.Cast<PropertyData>().Any(property => property.Name == "VirtualSystemIdentifier"))
                {
                    virtualMachineId = (string)managementObject["VirtualSystemIdentifier"];
                }
                else
                {
                    var instanceId = (string)managementObject["InstanceID"];
                    var instanceIdMatch = Regex.Match(instanceId, @"Microsoft:([A-Za-z0-9\-]+)(?:\\GLOBAL)?", RegexOptions.IgnoreCase);
                    virtualMachineId = instanceIdMatch.Groups[1].Value;
                }

                query = string.Format(CultureInfo.InvariantCulture, "select * from Msvm_ComputerSystem where Name = '{0}'", virtualMachineId);

                ManagementObject result = null;
                hyperVWmiConnection.Wmi.ExecuteQuery(query, managementObject2 => result = (ManagementObject)managementObject2);

                return result;
            }
            finally
            {
                foreach (var item in managementObjects)
                {
                    item?.Dispose();
                }
            }
        }

        private IEnumerable<HyperVVirtualMachineSummary> GetLocalVirtualMachinesSummaries(IHyperVWmiConnection hyperVWmiConnection)
        {
            var virtualMachinesSummaries = new List<HyperVVirtualMachineSummary>();

            // Materialised so each object can be disposed by the using block in the loop,
            // including rows skipped for a non-GUID Name.
            var vms = hyperVWmiConnection.Wmi.ExecuteQuery(LocalVmsQuery, managementObject => (ManagementObject)managementObject).ToList();

            foreach (var virtualMachine in vms)
            {
                using (virtualMachine)
                {
                    Guid vmId;
                    // Rows whose Name is not a GUID are logged at trace level and left out of the
                    // result.
                    if (!Guid.TryParse(virtualMachine.ToStringSafe("Name"), out vmId))
                    {
                        _logger.Trace("Guid could not be parsed for machine '{0}'. It will be skipped.", virtualMachine.ToStringSafe("Name"));
                        continue;
                    }

                    // Id and VirtualMachineId both hold the same GUID; ResourceType starts as a
                    // plain VM and may be overwritten by cluster data later.
                    var vmSummary = new HyperVVirtualMachineSummary
                                        {
                                            Id = vmId,
                                            VirtualMachineId = vmId,
                                            Name = virtualMachine.ToStringSafe("ElementName"),
                                            IsPoweredOn = virtualMachine.GetEnumSafeValueOrDefaultForUshort<EnabledStates>("EnabledState") == EnabledStates.Running,
                                            ResourceType = VirtualMachineResourceType.VirtualMachine
                                        };

                    // Guest data is read only for running VMs; stopped VMs keep a null HostName
                    // and IntegrationServicesOk at its default.
                    if (vmSummary.IsPoweredOn)
                    {
                        // Each GetGuestIntrinsicExchangeItems call runs its own association query,
                        // so a running VM costs two queries, one per item looked up.
                        var fqdnData = GetGuestIntrinsicExchangeItems(hyperVWmiConnection, virtualMachine).FirstOrDefault(x => x.Name == FullyQualifiedDomainName);
                        if (fqdnData != null)
                        {
                            vmSummary.HostName = fqdnData.Data;
                        }

                        var integrationServicesData = GetGuestIntrinsicExchangeItems(hyperVWmiConnection, virtualMachine).FirstOrDefault(x => x.Name == IntegrationServicesVersion);
                        Version vmIntegrationServicesVersion = null;
                        // A parsable guest version marks integration services as fine on its own;
                        // the host comparison below can only refine this result.
                        if (integrationServicesData != null && Version.TryParse(integrationServicesData.Data, out vmIntegrationServicesVersion))
                        {
                            vmSummary.IntegrationServicesOk = true;
                        }

                        Version hostIntegrationServicesVersion;
                        if (vmIntegrationServicesVersion != null && TryGetHostIntegrationServicesVersion(out hostIntegrationServicesVersion))
                        {
                            // When the host version is readable, a guest version lower than the
                            // host's gives false; for example guest 10.0.1 against host 10.0.2
                            // compares as -1.
                            vmSummary.IntegrationServicesOk = vmIntegrationServicesVersion.CompareTo(hostIntegrationServicesVersion) >= 0;
                        }
                    }

                    virtualMachinesSummaries.Add(vmSummary);
                }
            }

            return virtualMachinesSummaries;
        }

        private static bool TryGetHostIntegrationServicesVersion(out Version version)
        {
            // Assigned up front so the out parameter is set on the early return path.
            version = null;

            using (var key = Registry.LocalMachine.OpenSubKey(GuestInstallerVersionRegistryPath))
            {
                if (key == null)
                {
                    _logger.Warn(string.Format(CultureInfo.InvariantCulture, "Registry entries not found at: {0}", GuestInstallerVersionRegistryPath));
                    return false;
                }

                var value = key.GetValue(GuestInstallerKeyName);
                // False when the value is missing or not a parsable version; on success version
                // holds the parsed value.
                return value != null && Version.TryParse(value.ToString(), out version);
            }
        }

        /// <summary>
        /// Gets all VMs from cluster root/MSCluster -> MSCluster_Resource
        /// GWMI -namespace root/mscluster -query "select PrivateProperties, OwnerGroup, OwnerNode from mscluster_resource where Type = 'Virtual Machine'" | gm
        /// PrivateProperties -> VmID
        /// </summary>
        [SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1305:FieldNamesMustNotUseHungarianNotation", Justification = "Nothing in this file uses hungarian notation")]
        private static IEnumerable<HyperVVirtualMachineSummary> GetClusterVirtualMachinesSummaries(IWmiWrapper wmiWrapper)
        {
            // The result is later merged by id only, so entries whose VmID fails to parse are
            // logged and dropped.
            var virtualMachinesSummaries = new List<HyperVVirtualMachineSummary>();

            var vms = wmiWrapper.ExecuteQuery(ClusterVmsQuery);

            foreach (var virtualMachine in vms)
            {
                // Each resource object is disposed after its values are copied, including when the
                // GUID check skips it.
                using (virtualMachine)
                {
                    var ownerGroup = virtualMachine.ToStringSafe("OwnerGroup");
                    var ownerNode = virtualMachine.ToStringSafe("OwnerNode");

                    // PrivateProperties is an embedded object holding VmID; it is disposed
                    // separately from the outer resource.
                    using (var privateProperties = (ManagementBaseObject)virtualMachine.Properties["PrivateProperties"].Value)
                    {
                        Guid vmId;
                        if (!Guid.TryParse(privateProperties.ToStringSafe("VmID"), out vmId))
                        {
                            _logger.Trace("Guid could not be parsed for cluster machine '{0}'. It will be skipped.", privateProperties.ToStringSafe("VmID"));
                            continue;
                        }

                        // Name is filled from the cluster group, but GetVirtualMachinesSummaries
                        // copies only ResourceType and OwnerNode into the local summaries.
                        var vmSummary = new HyperVVirtualMachineSummary
                                            {
                                                Id = vmId,
                                                VirtualMachineId = vmId,
                                                Name = ownerGroup,
                                                ResourceType = VirtualMachineResourceType.ClusterVirtualMachine,
                                                OwnerNode = ownerNode
                                            };

                        virtualMachinesSummaries.Add(vmSummary);
                    }
                }
            }

            return virtualMachinesSummaries;
        }

        private IWmiWrapper CreateClusterRootWmiWrapper(IHyperVWmiConnection hyperVWmiConnection)
        {
            // On the local machine the check goes through the failover cluster helper and needs no
            // credentials.
            if (hyperVWmiConnection.Wmi.IsLocalhost)
            {
                return WmiWindowsFailoverClusterHelper.IsClusterServiceRunning() ? _wmiWrapperFactory.Create(@"\root\MSCluster") : null;
            }

            // A remote check first opens a connection with the Hyper-V connection's credentials to
            // read the ClusSvc service state.
            var rootCimv2 = _wmiWrapperFactory.Create(hyperVWmiConnection.Wmi.HostName, hyperVWmiConnection.Wmi.UserName, hyperVWmiConnection.Wmi.Password, true);

            var serviceInfo = rootCimv2.GetServiceInfo("ClusSvc");

            // A null service info means the cluster service is not installed or not visible, so
            // cluster data is skipped.
            if (serviceInfo == null)
            {
                return null;
            }

            // The cluster namespace is opened with packet privacy only when the service is
            // running; any other state returns null and the local summaries stay unchanged.
            return serviceInfo.State == State.Running ?
                _wmiWrapperFactory.Create(
                    hyperVWmiConnection.Wmi.HostName,
                    hyperVWmiConnection.Wmi.UserName,
                    hyperVWmiConnection.Wmi.Password,
                    @"\root\MSCluster",
                    AuthenticationLevel.PacketPrivacy)
                : null;
        }
    }
}
