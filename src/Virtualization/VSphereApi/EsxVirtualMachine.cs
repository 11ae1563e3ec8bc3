/*
 * Wraps one virtual machine managed object on an ESX or vCenter server (EsxServer) and turns its
 * properties into cached state and its operations into server tasks. Properties arrive through
 * SetProperty, either from the constructor's propSet or from later updates. SetProperty fills
 * ResourcePoolId, VirtualAppId, Uuid, ExtraConfiguration and the status flags, and it empties the
 * snapshot cache when snapshot layout changes. Most changes build a VimApi config spec and run it
 * through ExecuteTask, which serializes tasks on this instance, waits for earlier tasks on the VM
 * and answers pending VM questions while it waits. Snapshot operations reload _snapDataList, a
 * flattened copy of the server's snapshot tree, before and after they act. Compute resource, host,
 * datacenter and location are found by searching the server's inventory for this instance.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web.Services.Protocols;
using System.Xml;
using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.ShadowCopy;
using Replay.Common.Contracts.Utilities;
using Replay.Common.Contracts.Utilities.Converters;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.Implementation.Virtualization.ESXi;
using Replay.Logging;
using Replay.Localization.Base.Contracts;
using Replay.Common.Contracts.Metadata.System;using WCFClientBase;
using System.Diagnostics.CodeAnalysis;

#endregion

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
        Justification = "TODO: Refactor this class")]
    public sealed class EsxVirtualMachine : EsxObjectBase, IEsxVirtualMachine
    {
        /// <summary>
        /// Property paths handed to GetOrSetCachedProperty and GetDynamicProperty. "summary"
        /// returns the whole summary object, while the dotted paths return only the named
        /// sub-object of the summary.
        /// </summary>
        private const string SummaryKey = "summary";
        private const string SummaryConfigKey = "summary.config";
        private const string StorageKey = "storage";
        private const string SummaryRuntimeQuestionKey = "summary.runtime.question";
        private const string SummaryRuntimeKey = "summary.runtime";
        private const string GuestKey = "guest";
        /// <summary>
        /// Lowest guest tools version for which IsLogTruncationSupported can be true. It is one of
        /// the conditions that send CreateSnapshot down the CreateSnapshotEx_Task path with a
        /// Windows quiesce spec.
        /// </summary>
        private const int MinCreateSnapshotExToolsVersion = 10272;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Flattened, depth-first list of this VM's snapshots. RefreshSnapshotList replaces it, and
        /// SetProperty empties it when a layout.snapshot property arrives. An empty list can
        /// therefore mean either "not loaded yet" or "no snapshots".
        /// </summary>
        private IList<EsxVirtualMachineSnapshot> _snapDataList;

        /// <summary>
        /// Held from the wait for running tasks until the started task completes, so tasks started
        /// through this instance never overlap. ConsolidateDisks takes the same lock. The lock is
        /// per instance, so two instances for the same VM do not share it.
        /// </summary>
        private readonly object _taskExecutionGate = new object();
        /// <summary>
        /// Serializes AnswerQuestionsIfAny, so that reading and answering one question finishes
        /// before another thread does the same. One caller is the task progress callback and
        /// another is GetSummary.
        /// </summary>
        private readonly object _answerQuestionGate = new object();

        /// <summary>
        /// Starts with an empty ExtraConfiguration and an empty snapshot list. This constructor
        /// does not set EsxServer, so every member that queries the server needs the other
        /// constructor.
        /// </summary>
        public EsxVirtualMachine(VimApi.ManagedObjectReference mor)
            : base(mor)
        {
            ExtraConfiguration = new Dictionary<string, object>();
            _snapDataList = new List<EsxVirtualMachineSnapshot>();
        }

        /// <summary>
        /// Applies every property returned for the object through SetProperty. As a result
        /// ResourcePoolId, VirtualAppId, Uuid, ExtraConfiguration and the status flags reflect the
        /// first fetch without further server calls.
        /// </summary>
        public EsxVirtualMachine(IEsxServerInternal server, VimApi.ManagedObjectReference mor, VimApi.ObjectContent objectContent)
            : this(mor)
        {
            EsxServer = server;

            foreach (VimApi.DynamicProperty dynamicProperty in objectContent.propSet)
            {
                SetProperty(dynamicProperty.name, dynamicProperty.val);
            }
        }

        public string ResourcePoolId { get; private set; }
        public string VirtualAppId { get; private set; }

        /// <summary>
        /// Computed on each read by walking up from ParentMor to the nearest ancestor of type
        /// Folder through ObjectsProvider. It is null when no such ancestor is found.
        /// </summary>
        public string FolderId { get { return ObjectsProvider.FindParentIdByEsxTypeName(ParentMor, "Folder"); } }

        /// <summary>
        /// Each read goes to the server through GetVirtualMachineConfigInfo rather than the
        /// property cache, so it always reflects current hardware. Callers that read it several
        /// times make one round trip per read, and a missing config throws VcenterException.
        /// </summary>
        public EsxVirtualMachineConfiguration Configuration
        {
            get
            {
                VimApi.VirtualMachineConfigInfo config = GetVirtualMachineConfigInfo();
                return new EsxVirtualMachineConfiguration(config);
            }
        }

        public EsxVirtualMachineLocation Location
        {
            get { return GetLocation(); }
        }

        public VimApi.VirtualMachineRuntimeInfo RuntimeInfo
        {
            get { return GetVirtualMachineRuntimeinfo(); }
        }

        public IEsxComputeResource ComputeResource
        {
            get { return GetComputeResource(); }
        }

        public IEsxHostSystem HostSystem
        {
            get { return GetHostSystem(); }
        }

        public string Uuid { get; private set; }

        public bool IsConsolidationNeeded { get; private set; }
        public bool IsOrphaned { get; private set; }

        public IDictionary<string, object> ExtraConfiguration { get; private set; }

        /// <summary>
        /// Builds one NetworkAdapter for each virtual ethernet card in the current hardware list,
        /// in device order. IsEnabled comes from startConnected, which is whether the card connects
        /// at power-on, not its live connection state. Speed is taken from the card type.
        /// </summary>
        public NetworkAdapterCollection NetworkAdapters
        {
            get
            {
                VimApi.VirtualHardware hardware = Configuration.NativeConfig.hardware;
                var collection = new NetworkAdapterCollection();
                List<VimApi.VirtualEthernetCard> ethernetCards = hardware.device.OfType<VimApi.VirtualEthernetCard>().ToList();

                foreach (VimApi.VirtualEthernetCard card in ethernetCards)
                {
                    var networkAdapter = new NetworkAdapter()
                    {
                        AdapterType = EsxNetworkAdapterTypesSelector.GetNetworkAdapterFriendlyName(card),
                        Description = card.deviceInfo.summary,
                        IsEnabled = card.connectable.startConnected,
                        MacAddress = card.macAddress,
                        ProductName = card.deviceInfo.label,
                        Speed = GetSpeedInBitsPerSecond(card)
                    };

                    collection.Add(networkAdapter);
                }

                return collection;
            }
        }

        /// <summary>
        /// True only when both checks pass, for example host 6.7 with a tools version of at least
        /// MinCreateSnapshotExToolsVersion. A 6.0 host, or any tools version below the constant,
        /// gives false. Each read searches the inventory for the host and fetches the config again.
        /// </summary>
        public bool IsLogTruncationSupported
        {
            get { return (HostSystem.ProductVersion >= new Version(6, 5)) && Configuration.NativeConfig.tools.toolsVersion >= MinCreateSnapshotExToolsVersion; }
        }

        public ConfigurationSetupStatus ConfigurationSetupStatus { get; private set; }

        /// <summary>
        /// A direct, case-insensitive id match against the resource pool, folder or vApp wins
        /// first. Otherwise the base ancestry check runs. If that fails and the resource pool is
        /// known to ObjectsProvider, the pool's own ancestry is asked, so objects above the pool
        /// also count as ancestors of the VM.
        /// </summary>
        public override bool IsDescendantOf(IEsxObject esxObject)
        {
            if (esxObject.Id.Equals(ResourcePoolId, StringComparison.OrdinalIgnoreCase) ||
                esxObject.Id.Equals(FolderId, StringComparison.OrdinalIgnoreCase) ||
                esxObject.Id.Equals(VirtualAppId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            bool isDescendantOf = base.IsDescendantOf(esxObject);
            if (!isDescendantOf && !string.IsNullOrEmpty(ResourcePoolId) && ObjectsProvider.AllObjects.ContainsKey(ResourcePoolId))
            {
                isDescendantOf = ObjectsProvider.AllObjects[ResourcePoolId].IsDescendantOf(esxObject);
            }

            return isDescendantOf;
        }

        /// <summary>
        /// Mixes the base hash with ResourcePoolId to match Equals, which also compares the pool
        /// id. A resourcePool update through SetProperty changes the hash, so an instance placed in
        /// a hash set or dictionary key should not receive such updates while stored there.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode() ^ (ResourcePoolId != null ? ResourcePoolId.GetHashCode() : 0);
        }

        /// <summary>
        /// An exact runtime type match is required before the private Equals compares base identity
        /// and ResourcePoolId.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((EsxVirtualMachine) obj);
        }

        /// <summary>
        /// Compares by Equals, not by reference; two nulls are equal and one null is not. The
        /// inventory searches rely on this through "vm as EsxVirtualMachine == this", so another
        /// instance for the same VM and pool also matches.
        /// </summary>
        public static bool operator ==(EsxVirtualMachine left, EsxVirtualMachine right)
        {
            if ((object)left != null && (object)right != null)
            {
                return left.Equals(right);
            }

            if ((object)left == null && (object)right == null)
            {
                return true;
            }

            return false;
        }

        public static bool operator !=(EsxVirtualMachine left, EsxVirtualMachine right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Reads one entry straight from the server through an indexed property path; for key "foo"
        /// the path is config.extraConfig["foo"]. It returns null when no OptionValue comes back.
        /// The local ExtraConfiguration dictionary is neither read nor updated.
        /// </summary>
        public object LoadExtraConfigurationField(string key)
        {
            var optionValue = EsxServer.GetDynamicProperty(Mor, string.Format(CultureInfo.InvariantCulture, "config.extraConfig[\"{0}\"]", key)) as VimApi.OptionValue;
            return optionValue != null ? optionValue.value : null;
        }

        /// <summary>
        /// Merges the fields into the VM's current extraConfig and sends the whole list in one
        /// Reconfig. Keys match case-insensitively and existing values are overwritten. For
        /// example, existing a=1, b=2 with fields B=3, c=4 sends a=1, b=3, c=4, and the stored key
        /// keeps its spelling "b". A null or empty dictionary makes no server call.
        /// </summary>
        public void SaveExtraConfigurationFields(IDictionary<string, object> fields, CancellationToken cancellationToken)
        {
            if (fields == null || !fields.Any())
            {
                return;
            }

            // A missing or non-enumerable extraConfig value is treated as empty, so every field
            // becomes a new entry.
            IEnumerable<VimApi.OptionValue> existingExtraConfig = EsxServer.GetDynamicProperty(Mor, "config.extraConfig") as IEnumerable<VimApi.OptionValue> ??
                                                             Enumerable.Empty<VimApi.OptionValue>();
            var extraConfig = existingExtraConfig.ToList();

            foreach (KeyValuePair<string, object> field in fields)
            {
                VimApi.OptionValue existingField = extraConfig.FirstOrDefault(o => o.key.Equals(field.Key, StringComparison.OrdinalIgnoreCase));
                if (existingField != null)
                {
                    existingField.value = field.Value;
                }
                else
                {
                    existingField = new VimApi.OptionValue() { key = field.Key, value = field.Value };
                    extraConfig.Add(existingField);
                }
            }

            var config = new VimApi.VirtualMachineConfigSpec
            {
                extraConfig = extraConfig.ToArray()
            };

            Reconfig(config, cancellationToken);

            // Runs only after Reconfig returns, so a failed reconfiguration leaves the local
            // ExtraConfiguration as it was. A successful one replaces the whole dictionary with
            // the list that was sent.
            SetExtraConfig(config.extraConfig);
        }


        /// <summary>
        /// Skips the summary fetch and asks GetLocation for the short form, which leaves out the
        /// datastore lookup. It is cheaper than GetSummary but has no power, guest or size data.
        /// </summary>
        public EsxVirtualMachineSummary GetShortSummary()
        {
            return new EsxVirtualMachineSummary
            {
                Id = Id,
                Name = Name,
                Location = GetLocation(true),
                Uuid = Uuid
            };
        }

        /// <summary>
        /// Reads the cached summary, or refreshes it when forceCacheUpdate is set. That fetch also
        /// answers any pending VM question. Size is committed storage in bytes, and 0 when storage
        /// is absent. A suspended VM reports IsPaused, not IsPoweredOn.
        /// </summary>
        public EsxVirtualMachineSummary GetSummary(bool forceCacheUpdate = false)
        {
            try
            {
                VimApi.VirtualMachineSummary summary = GetVirtualMachineSummary(forceCacheUpdate);
                return new EsxVirtualMachineSummary
                {
                    Id = Id,
                    Name = Name,
                    Ip = summary.guest.ipAddress,
                    HostName = summary.guest.hostName,
                    IsConnected = summary.runtime.connectionState ==
                                  VimApi.VirtualMachineConnectionState.connected,
                    IsPoweredOn = summary.runtime.powerState == VimApi.VirtualMachinePowerState.poweredOn,
                    IsPaused = summary.runtime.powerState == VimApi.VirtualMachinePowerState.suspended,
                    Location = Location,
                    Size = (ulong)(summary.storage == null ? 0 : summary.storage.committed),
                    IsVMToolsOk = summary.guest.toolsStatus == VimApi.VirtualMachineToolsStatus.toolsOk,
                    IsConsolidationNeeded = summary.runtime.consolidationNeeded,
                    Uuid = Uuid,
                    AllIpAddresses = GetAllIpAddresses(forceCacheUpdate)
                };
            }
            catch (SoapException e)
            {
                // Only a SoapException yields this partial summary with Error set; other
                // exceptions, such as the VcenterException for a null summary, propagate. Location
                // still queries the inventory here, so it can throw as well.
                return new EsxVirtualMachineSummary
                {
                    Id = Id,
                    Name = Name,
                    Location = Location,
                    Uuid = Uuid,
                    Error = new ServerError(e)
                };
            }
        }

        /// <summary>
        /// Served from the per-object property cache unless forceCacheUpdate asks for a fresh read.
        /// The result can be null; this method does not check it.
        /// </summary>
        public VimApi.GuestInfo GetGuestInfo(bool forceCacheUpdate = false)
        {
            var guestInfo = (VimApi.GuestInfo)GetOrSetCachedProperty(GuestKey, forceCacheUpdate);
            return guestInfo;
        }

        /// <summary>
        /// Converts the cached storage property, which is not refreshed here, into one entry per
        /// datastore with committed bytes. A null storage property raises VcenterException from
        /// GetVirtualMachineStorageInfo.
        /// </summary>
        public EsxStorageInfo GetStorageInfo()
        {
            VimApi.VirtualMachineStorageInfo storage = GetVirtualMachineStorageInfo();

            var collection = new EsxUsageOnDatastoreInfoCollection();
            foreach (VimApi.VirtualMachineUsageOnDatastore virtualMachineUsageOnDatastore in storage.perDatastoreUsage)
            {
                collection.Add(new EsxUsageOnDatastoreInfo
                {
                    VirtualMachineSize = (ulong)virtualMachineUsageOnDatastore.committed,
                    DatastoreId = virtualMachineUsageOnDatastore.datastore.Value
                });
            }

            return new EsxStorageInfo
            {
                Timestamp = storage.timestamp,
                UsageOnDatastores = collection
            };
        }

        /// <summary>
        /// Uses the snapshot name as the description too, and passes false for memory. The snapshot
        /// list is reloaded only after the task succeeds. Every failure is rethrown as
        /// VcenterException, except the snapshot-limit fault, which becomes
        /// VcenterMaxSnapshotCountException.
        /// </summary>
        public void CreateSnapshot(string snapshotName, CancellationToken cancellationToken, bool quiesce = false,
            ShadowCopyType shadowCopyType = ShadowCopyType.Auto)
        {
            string snapshotDesc = snapshotName;
            try
            {
                // The flag is true whenever guestFullName maps to a Windows operating system
                // family. No tools status is queried at this point.
                bool isVmToolsInstalled = OperatingSystemFamilyConverter.ToOperatingSystemFamilyType(Configuration.NativeConfig.guestFullName).IsWindows();

                // The extended call with a Windows quiesce spec is chosen only when quiescing is
                // requested, the guest is Windows and log truncation is supported. In every other
                // case the plain call runs and passes the quiesce flag through unchanged. A full
                // shadow copy selects 1 as the backup type, and every other ShadowCopyType selects
                // 5.
                if (quiesce && isVmToolsInstalled && IsLogTruncationSupported)
                {
                    var quiesceSpec = new VimApi.VirtualMachineWindowsQuiesceSpec
                    {
                        vssBackupType = shadowCopyType == ShadowCopyType.Full ? 1 : 5,
                        vssBackupTypeSpecified = true
                    };

                    ExecuteTask(service => service.CreateSnapshotEx_Task(Mor, snapshotName, snapshotDesc, false, quiesceSpec), cancellationToken);
                }
                else
                {
                    ExecuteTask(service => service.CreateSnapshot_Task(Mor, snapshotName, snapshotDesc, false, quiesce), cancellationToken);
                }
            }
            catch (Exception e)
            {
                var remoteEx = e as EsxRemoteException;
                if (remoteEx != null)
                {
                    // Collects every argument value of every fault message. A match on the
                    // MAXSNAPSHOTS code lets callers tell the snapshot-limit case apart from other
                    // failures.
                    List<string> errorCodes = remoteEx.MethodFault.faultMessage
                        .SelectMany(x => x.arg.Select(y => y.value.ToString())).ToList();

                    if (errorCodes.Contains("msg.snapshot.error-MAXSNAPSHOTS"))
                    {
                        var exeptionMessageMax = SafeFormatter.Format(VirtualizationLocalization.Culture,
                            VirtualizationLocalization.MaxSnapshotCountError);
                        throw new VcenterMaxSnapshotCountException(exeptionMessageMax, e);
                    }
                }

                string exceptionMessage =
                    SafeFormatter.Format(VirtualizationLocalization.Culture,
                        VirtualizationLocalization.CreatingVirtualMachineSnapshotForVirtualMachineHasFailed,
                        snapshotName, Name);
                throw new VcenterException(exceptionMessage, e);
            }

            RefreshSnapshotList();
        }

        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "revertSnapshotTask",
            Justification = "trying")]
        public void RevertSnapshot(string snapshotName, CancellationToken cancellationToken)
        {
            // Reloads first so the lookup sees the server's current snapshots. Names compare
            // exactly and case-sensitively. With duplicate names, the first one in depth-first
            // order is reverted.
            RefreshSnapshotList();
            EsxVirtualMachineSnapshot snapData = _snapDataList.FirstOrDefault(x => x.Name == snapshotName);

            if (snapData == null)
            {
                // A name missing from the list is reported with ArgumentNullException carrying the
                // could-not-find message.
                throw new ArgumentNullException("snapshotName", VirtualizationLocalization.CouldNotFindSnapshot);
            }

            VimApi.ManagedObjectReference snapMor = snapData.Mor;

            if (snapMor == null)
            {
                throw new VcenterException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.CurrentSnapshotNotFound, snapshotName));
            }

            try
            {
                // Failures are rethrown as VcenterException whose message embeds the original
                // exception. No inner exception is attached.
                ExecuteTask(service => service.RevertToSnapshot_Task(snapMor, null, false, false), cancellationToken);
            }
            catch (Exception e)
            {
                throw new VcenterException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.RevertingVirtualMachineSSFailedWithExep, snapshotName, e));
            }

            RefreshSnapshotList();
        }

        public void RevertCurrentSnapshot(CancellationToken cancellationToken)
        {
            if (_snapDataList.Count > 0)
            {
                // This takes the entry of the cached list that the server reports as the current
                // snapshot. The list is not refreshed here, so it reflects the last refresh or
                // property update. If the list is empty, nothing is reverted.
                var currentMor = EsxServer.GetDynamicProperty(Mor, "snapshot.currentSnapshot") as VimApi.ManagedObjectReference;
                // When currentMor is null or matches no cached entry, the first entry is used
                // instead, which is the first root snapshot. RevertSnapshot then reloads the list
                // and looks the snapshot up again by that name.
                EsxVirtualMachineSnapshot current = _snapDataList.FirstOrDefault(x => currentMor != null && x.Id == currentMor.Value) ?? _snapDataList.First();
                _logger.Debug("Reverting to snapshot {0}", current.Name);

                RevertSnapshot(current.Name, cancellationToken);
            }
        }

        public void RemoveAllSnapshots(CancellationToken cancellationToken)
        {
            // Reloading before the empty check means a VM without snapshots returns here without
            // starting any task.
            RefreshSnapshotList();

            if (_snapDataList == null || _snapDataList.Count == 0)
            {
                return;
            }

            // Keeps the pre-removal list, because RefreshSnapshotList replaces the field. Without
            // this copy, the warnings after removal would log the new, empty list.
            IList<EsxVirtualMachineSnapshot> snapDataList = _snapDataList;

            try
            {
                ExecuteTask(service => service.RemoveAllSnapshots_Task(Mor, false, false), cancellationToken);
            }
            catch (Exception e)
            {
                throw new VcenterException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.RemovingAllSnapshotsFailed), e);
            }

            // Runs only after the task succeeded. It logs one warning for each snapshot that
            // existed before removal.
            snapDataList.ForEach(snap => _logger.Warn("Snapshot '{0}' has been removed from the VM '{1}'", snap.Name, Name));

            RefreshSnapshotList();
        }

        public void RemoveSnapshot(string snapshotName, CancellationToken cancellationToken)
        {
            // Reloads first so the name is matched against the server's current tree. With no
            // snapshots, or no snapshot with this exact name, nothing is removed and no error is
            // raised.
            RefreshSnapshotList();

            if (_snapDataList == null || _snapDataList.Count == 0)
            {
                return;
            }

            try
            {
                EsxVirtualMachineSnapshot snapshot = _snapDataList.FirstOrDefault(x => x.Name == snapshotName);

                if (snapshot != null)
                {
                    ExecuteTask(service => service.RemoveSnapshot_Task(snapshot.Mor, false, false, false), cancellationToken);
                }
            }
            catch (Exception e)
            {
                throw new VcenterException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.RemovingAllSnapshotsFailed), e);
            }

            RefreshSnapshotList();
        }

        public EsxVirtualMachineSnapshot[] GetSnapshots()
        {
            // Loads lazily: the list is reloaded only when it is empty. A non-empty list is
            // returned as cached until a layout.snapshot update empties it. A VM without snapshots
            // queries the server on every call. The returned array is a new copy.
            if (_snapDataList == null || !_snapDataList.Any())
            {
                RefreshSnapshotList();
            }

            return _snapDataList.ToArray();
        }

        public string[] GetSnapshotNames()
        {
            // Uses the same lazy reload rule as GetSnapshots, so the names can lag behind the
            // server until the cache is emptied.
            if (_snapDataList == null || !_snapDataList.Any())
            {
                RefreshSnapshotList();
            }

            string[] names;

            try
            {
                names = _snapDataList.Select(snapData => snapData.Name).ToArray();
            }
            catch (Exception e)
            {
                throw new VcenterException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.GettingSnapshotListForVirtBoxFailed, Name), e);
            }

            return names;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "We needn't re-throw the exception, just try another option instead.")]
        public void DeleteDisk(string diskName, CancellationToken cancellationToken)
        {
            // The disk is looked up by name in a fresh configuration read. The delete spec is sent
            // as one reconfiguration. Failures are logged and rethrown unchanged, and storage info
            // is not refreshed afterwards.
            VimApi.VirtualDisk disk = this.Configuration.FindDiskByName(diskName, true);
            VimApi.VirtualMachineConfigSpec spec = EsxVirtualMachineConfiguration.CreateDiskDeleteSpec(disk);

            try
            {
                ExecuteTask(service => service.ReconfigVM_Task(Mor, spec), cancellationToken);
            }
            catch (Exception e)
            {
                _logger.Error("Unable to delete disk {0} from VM '{1}': {2}", diskName, Name, e.Message);
                throw;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "We needn't re-throw the exception, just try another option instead.")]
        public void DetachDisks(CancellationToken cancellationToken, params VimApi.VirtualDisk[] disks)
        {
            // All given disks are detached in one reconfiguration. After success the server is
            // asked to recompute the VM's storage info, so usage figures read from the server
            // later include the change.
            VimApi.VirtualMachineConfigSpec spec = EsxVirtualMachineConfiguration.CreateDiskDetachSpec(disks);

            try
            {
                ExecuteTask(service => service.ReconfigVM_Task(Mor, spec), cancellationToken);
            }
            catch (Exception e)
            {
                _logger.Error("Unable to detach disks from VM '{0}': {1}", Name, e.Message);
                throw;
            }

            EsxServer.Query(service => service.RefreshStorageInfo(Mor));
        }

        public void CreateScsiControllers(VirtualMachineParameters parameters, CancellationToken cancellationToken, bool isVirtualAppliance = false)
        {
            // Builds the controller spec from the parameters and sends it through ExecuteTask.
            // Failures propagate unwrapped and are not logged here.
            VimApi.VirtualMachineConfigSpec spec = EsxVirtualMachineConfiguration.CreateScsiControllerConfigSpec(parameters, isVirtualAppliance);
            ExecuteTask(service => service.ReconfigVM_Task(Mor, spec), cancellationToken);
        }

        public void SetMemoryConfiguration(long memoryMegabytes, CancellationToken cancellationToken)
        {
            // Sends one reconfiguration that sets the memory size in megabytes. Failures propagate
            // unwrapped from ExecuteTask.
            VimApi.VirtualMachineConfigSpec spec = EsxVirtualMachineConfiguration.CreateMemoryConfigSpec(memoryMegabytes);
            ExecuteTask(service => service.ReconfigVM_Task(Mor, spec), cancellationToken);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "We needn't re-throw the exception, just try another option instead.")]
        public void AddDisk(string diskName, ulong capacityBytes, string dataStoreId, bool preallocate, CancellationToken cancellationToken, StorageBusType busType = StorageBusType.Auto, string storageProfileId = null)
        {
            // May be null when no resource pool or vApp in the inventory holds this VM.
            // Preallocation then skips space validation, and an off-datastore target fails before
            // any change is made.
            IEsxComputeResource computeResource = GetComputeResource();

            if (preallocate && computeResource != null)
            {
                // Only preallocated disks are checked up front for a known datastore and enough
                // free space.
                ValidateDataStore(computeResource, dataStoreId, capacityBytes);
            }

            // We aren't allowed to place a VM disk on arbitrary datastores. 
            // We should create a folder with a VM's name if needed.
            if (Location.DatastoreId != dataStoreId)
            {
                // MakeDirectory needs the compute resource to find both the datastore and its
                // datacenter, so a disk on another datastore cannot be placed without one.
                if (computeResource == null)
                {
                    throw new InvalidOperationException("Non-null computer resource object expected");
                }

                // The directory is named after the VM. An existing directory counts as success
                // inside MakeDirectory.
                MakeDirectory(computeResource, Name, dataStoreId);
            }

            // The slot comes from a fresh configuration read: Item1 is used as the controller key
            // and Item2 as the unit number, as AttachDisks also assigns them.
            Tuple<int, int> diskNumberAndController = Configuration.FindNextDiskNumberAndController(busType);

            // The first attempt creates diskName as a new disk, with the storage profile. Only a
            // FileAlreadyExists fault leads to the second spec, which attaches the existing disk
            // and carries no storage profile. Any other fault is rethrown.
            try
            {
                // Creates the disk file unless it already exists
                VimApi.VirtualMachineConfigSpec spec = EsxVirtualMachineConfiguration.CreateDiskAddSpec(
                    computeResource, Name, diskName, dataStoreId, (uint)diskNumberAndController.Item2, diskNumberAndController.Item1, capacityBytes, preallocate, createFile: true, storageProfileId: storageProfileId);
                ExecuteTask(service => service.ReconfigVM_Task(Mor, spec), cancellationToken);
            }
            catch (EsxRemoteException e)
            {
                _logger.Error("Unable to add disk {0} to VM '{1}': {2}", diskName, Name, e.Message);

                VimApi.MethodFault faultInfo = e.MethodFault;
                // Any fault other than FileAlreadyExists, and any non-remote exception, ends the
                // method here without the second attempt. The error is logged for both outcomes.
                if (!(faultInfo is VimApi.FileAlreadyExists))
                {
                    throw;
                }

                // the disk file exists: attach it
                VimApi.VirtualMachineConfigSpec spec = EsxVirtualMachineConfiguration.CreateDiskAddSpec(
                    computeResource, Name, diskName, dataStoreId, (uint)diskNumberAndController.Item2, diskNumberAndController.Item1, capacityBytes, preallocate, createFile: false, storageProfileId: null);
                ExecuteTask(service => service.ReconfigVM_Task(Mor, spec), cancellationToken);
            }

            // Reached after either attempt succeeds, so the server recomputes storage usage for
            // the newly added or newly attached disk.
            EsxServer.Query(service => service.RefreshStorageInfo(Mor));
        }

        /// <summary>
        /// The datastore must be one of the compute resource's datastores, matched by id. Free
        /// space equal to the requested capacity passes. With 100 GB free, a 100 GB disk passes and
        /// a 101 GB disk throws VcenterNotEnoughSpaceException.
        /// </summary>
        public static void ValidateDataStore(IEsxComputeResource computeResource, string dataStoreId, ulong capacityBytes)
        {
            IEsxDatastore dataStore = computeResource.Datastores.FirstOrDefault(ds => ds.Id == dataStoreId);
            if (dataStore == null)
            {
                throw new VcenterException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.DatastoreNotFoundExep, dataStoreId));
            }

            if (dataStore.FreeSpace < capacityBytes)
            {
                throw new VcenterNotEnoughSpaceException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.NotEnoughSpaceOnDatastore, dataStore.FreeSpace, capacityBytes));
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "We needn't re-throw the exception, just try another option instead.")]
        public void AttachDisks(CancellationToken cancellationToken, params VimApi.VirtualDisk[] disks)
        {
            // Disks are attached one at a time, each in its own reconfiguration. Configuration is
            // read again for every disk, so the next free slot accounts for disks attached earlier
            // in the loop.
            foreach (VimApi.VirtualDisk virtualDisk in disks)
            {
                // The disk's current controller key is looked up among this VM's devices. An NVMe
                // controller keeps the disk on the NVMe bus, and any other result lets
                // FindNextDiskNumberAndController choose the bus.
                VimApi.VirtualDevice controller = Configuration.FindDevice(virtualDisk.controllerKey);
                Tuple<int, int> diskNumberAndController = Configuration.FindNextDiskNumberAndController(controller is VimApi.VirtualNVMEController ? StorageBusType.NVMe : StorageBusType.Auto);

                // Overwrites the slot on the caller's VirtualDisk object itself, so the caller
                // sees the new unit and controller after the call.
                virtualDisk.unitNumber = diskNumberAndController.Item2;
                virtualDisk.controllerKey = diskNumberAndController.Item1;

                try
                {
                    VimApi.VirtualMachineConfigSpec spec = EsxVirtualMachineConfiguration.CreateDiskAttachSpec(virtualDisk);
                    ExecuteTask(service => service.ReconfigVM_Task(Mor, spec), cancellationToken);
                }
                catch (Exception e)
                {
                    _logger.Error("Unable to attach disks to VM '{0}': {1}", Name, e.Message);
                    throw;
                }

                // Storage info is recomputed after each disk rather than once at the end. A
                // failure on a later disk leaves the earlier disks attached.
                EsxServer.Query(service => service.RefreshStorageInfo(Mor));
            }
        }

        public void AttachExistingDisks(IEnumerable<string> diskFileNames, CancellationToken cancellationToken)
        {
            // Obtain VM configuration
            VimApi.VirtualMachineConfigInfo configInfo = GetVirtualMachineConfigInfo();

            // Get VM SCSIController or create one if not exists
            VimApi.VirtualDevice controller = configInfo.hardware.device.FirstOrDefault(x => x is VimApi.VirtualSCSIController);
            // With no SCSI controller, an LSI Logic controller is added first and the
            // configuration is read again. The new controller's key is assigned by the server, so
            // it can only be known from that re-read.
            if (controller == null)
            {
                // Add SCSI controller
                VimApi.VirtualMachineConfigSpec machineConfigSpec = new VimApi.VirtualMachineConfigSpec
                {
                    deviceChange = new[]
                    {
                        new VimApi.VirtualDeviceConfigSpec
                        {
                            operation = VimApi.VirtualDeviceConfigSpecOperation.add,
                            operationSpecified = true,
                            device = new VimApi.VirtualLsiLogicController
                            {
                                unitNumber = 1,
                                controllerKeySpecified = false,
                            }
                        }
                    },
                    locationId = configInfo.locationId
                };

                try
                {
                    ExecuteTask(service => service.ReconfigVM_Task(Mor, machineConfigSpec), cancellationToken);
                }
                catch (Exception e)
                {
                    _logger.ErrorException(e, "Unable to add a SCSI controller to a virtual machine");
                    throw;
                }

                configInfo = GetVirtualMachineConfigInfo();
                controller = configInfo.hardware.device.FirstOrDefault(x => x is VimApi.VirtualSCSIController);
                // Still finding no SCSI controller after a successful add stops the method before
                // any disk spec is built.
                if (controller == null)
                {
                    throw new InvalidOperationException("Unable to find a SCSI controller for a virtual machine");
                }
            }

            // Create attach specification
            var attachSpec = new Collection<VimApi.VirtualDeviceConfigSpec>();
            // Units are numbered from 1 in the order of diskFileNames, all on the one controller
            // found. For example, three files get units 1, 2 and 3. All disks are attached
            // together in one reconfiguration.
            int diskCounter = 1;
            foreach (string diskFileName in diskFileNames)
            {
                attachSpec.Add(
                    new VimApi.VirtualDeviceConfigSpec()
                    {
                        operation = VimApi.VirtualDeviceConfigSpecOperation.add,
                        operationSpecified = true,
                        device = new VimApi.VirtualDisk()
                        {
                            unitNumber = diskCounter++,
                            unitNumberSpecified = true,
                            controllerKey = controller.key,
                            controllerKeySpecified = true,
                            backing = new VimApi.VirtualDiskFlatVer1BackingInfo()
                            {
                                fileName = diskFileName,
                                diskMode = "persistent",
                            }
                        },
                    });
            }

            var virtualMachineConfigSpec = new VimApi.VirtualMachineConfigSpec
            {
                locationId = configInfo.locationId,
                deviceChange = attachSpec.ToArray(),
            };

            try
            {
                ExecuteTask(service => service.ReconfigVM_Task(Mor, virtualMachineConfigSpec), cancellationToken);
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Unable to attach existed VMDK(s) to a virtual machine");
                throw;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Need to catch any exceptions")]
        public EsxVirtualMachineFiles GetDiskNamesAndPaths()
        {
            try
            {
                var virtualMachineFiles = new EsxVirtualMachineFiles();

                var virtualMachineDisks = new List<EsxVirtualMachineDisk>();
                VimApi.VirtualMachineConfigInfo config = GetVirtualMachineConfigInfo();

                if (config.hardware != null)
                {
                    VimApi.VirtualHardware hardware = config.hardware;
                    foreach (VimApi.VirtualDevice device in hardware.device)
                    {
                        if (device.backing != null && device.backing is VimApi.VirtualDiskFlatVer2BackingInfo)
                        {
                            var parentBackingInfo = (VimApi.VirtualDiskFlatVer2BackingInfo)device.backing;
                            VimApi.VirtualDiskFlatVer2BackingInfo thinBackingInfo = null;
                            var virtualDisk = (VimApi.VirtualDisk)device;

                            if (parentBackingInfo.parent != null)
                            {
                                thinBackingInfo = parentBackingInfo;
                                parentBackingInfo = parentBackingInfo.parent;
                            }

                            try
                            {
                                // For a top file vm-000001.vmdk with parent vm.vmdk, the disk is
                                // built as base vm.vmdk with second name vm-000001.vmdk. A disk
                                // with no parent gets a null second name.
                                var disk = new EsxVirtualMachineDisk(parentBackingInfo.fileName, thinBackingInfo == null ? null : thinBackingInfo.fileName, (ulong)(virtualDisk.capacityInKB * 1024), parseDiskNumber: true);
                                virtualMachineDisks.Add(disk);
                            }
                            catch (Exception e)
                            {
                                _logger.Error("Unable to get disk for VM '{0}': {1}", Name, e.Message);
                            }
                        }
                    }
                }

                foreach (EsxVirtualMachineDisk virtualMachineDisk in virtualMachineDisks)
                {
                    virtualMachineFiles.Files.Add(virtualMachineDisk);
                }

                return virtualMachineFiles;
            }
            catch (Exception e)
            {
                throw new VcenterException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.GettingVirtualMachineDiskNameAndPathFailed, Name), e);
            }
        }

        /// <summary>
        /// A suspended VM counts as powered on here. Shutdown's polling loop therefore keeps
        /// waiting for a suspended guest, and PowerOff does not treat one as already off.
        /// </summary>
        public bool IsPoweredOn()
        {
            VirtualMachinePowerState powerState = GetPowerState();

            return powerState == VirtualMachinePowerState.PoweredOn
                || powerState == VirtualMachinePowerState.Paused;
        }

        public VirtualMachinePowerState GetPowerState()
        {
            // Read fresh from the server on each call, not from the property cache. Any state
            // outside the three known values maps to Undefined.
            object powerState = EsxServer.GetDynamicProperty(Mor, "summary.runtime.powerState");

            switch ((VimApi.VirtualMachinePowerState)powerState)
            {
                case VimApi.VirtualMachinePowerState.poweredOff:
                    return VirtualMachinePowerState.PoweredOff;
                case VimApi.VirtualMachinePowerState.poweredOn:
                    return VirtualMachinePowerState.PoweredOn;
                case VimApi.VirtualMachinePowerState.suspended:
                    return VirtualMachinePowerState.Paused;
                default:
                    return VirtualMachinePowerState.Undefined;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "It's should be")]
        public void Shutdown(TimeSpan powerOffAfterTimeout, CancellationToken cancellationToken)
        {
            try
            {
                EsxServer.Query(service => service.ShutdownGuest(Mor));
                var shutdownCheckInterval = new TimeSpan(0, 0, 10);

                TimeSpan timeout = powerOffAfterTimeout;
                Thread.Sleep(shutdownCheckInterval);
                timeout -= shutdownCheckInterval;

                while (IsPoweredOn())
                {
                    if (timeout.TotalMilliseconds < 0)
                    {
                        _logger.Warn("Unable to shutdown guest OS. Timeout '{0}' has expired. Will try to power off VM '{1}'",
                            powerOffAfterTimeout, Name);
                        PowerOff(cancellationToken);
                        break;
                    }

                    Thread.Sleep(shutdownCheckInterval);
                    timeout -= shutdownCheckInterval;
                }
            }
            catch (Exception e)
            {
                _logger.Error("Unable to shutdown guest OS off VM '{0}': {1}", Name, e.Message);
                // Any failure, including a rejected guest shutdown request, falls back to a hard
                // power-off. Only an exception from PowerOff leaves this method.
                PowerOff(cancellationToken);
            }
        }

        /// <summary>
        /// Starts the power-on task and returns without waiting, without the task lock and without
        /// answering VM questions.
        /// </summary>
        public void StartPowerOn()
        {
            EsxServer.Query(service => service.PowerOnVM_Task(Mor, null));
        }

        /// <summary>
        /// Waits for the power-on task through ExecuteTask, answering VM questions while it runs.
        /// Failures are logged and rethrown.
        /// </summary>
        public void PowerOn(CancellationToken cancellationToken)
        {
            try
            {
                ExecuteTask(service => service.PowerOnVM_Task(Mor, null), cancellationToken);
            }
            catch (Exception e)
            {
                _logger.Error("Unable to power off VM '{0}': {1}", Name, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Holds the task lock but does not wait for other running tasks first. The caller's
        /// callback receives the progress reports, so VM questions are not answered automatically
        /// during consolidation.
        /// </summary>
        public void ConsolidateDisks(Action<int, int> callback, CancellationToken cancellationToken)
        {
            try
            {
                lock (_taskExecutionGate)
                {
                    VimApi.ManagedObjectReference task = EsxServer.Query(service => service.ConsolidateVMDisks_Task(Mor));
                    EsxServer.WaitForTaskCompletion(task, callback, cancellationToken);
                }
            }
            catch (Exception e)
            {
                _logger.Error("Unable to consolidate virtual disk files of VM '{0}': {1}", Name, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Asks the server for the changed areas of one disk, identified by its device key, in the
        /// given snapshot relative to changeId. The unsigned offset is cast to long, so an offset
        /// above long.MaxValue wraps to a negative number.
        /// </summary>
        public VimApi.DiskChangeInfo QueryChangedDiskAreas(EsxVirtualMachineSnapshot virtualMachineSnapshot, VimApi.VirtualDisk virtualDisk, ulong startOffset, string changeId)
        {
            int diskDeviceKey = virtualDisk.key;

            VimApi.DiskChangeInfo diskChangeInfo = 
                EsxServer.Query(service => service.QueryChangedDiskAreas(Mor, virtualMachineSnapshot.Mor, diskDeviceKey, (long)startOffset, changeId));
            return diskChangeInfo;
        }

        /// <summary>
        /// Prefers the config cached on the matching entry of _snapDataList, matched with ==. A
        /// snapshot not in the list, or one without a cached config, is read fresh from the server
        /// through its own Mor.
        /// </summary>
        public VimApi.VirtualMachineConfigInfo GetSnapshotConfigInfo(EsxVirtualMachineSnapshot snap)
        {
            VimApi.VirtualMachineConfigInfo vmConfigInfo = null;
            EsxVirtualMachineSnapshot virtualMachineSnapshot = _snapDataList.FirstOrDefault(x => x == snap);

            if (virtualMachineSnapshot != null)
            {
                vmConfigInfo = virtualMachineSnapshot.GetOrSetCachedProperty(ConfigKey, false) as VimApi.VirtualMachineConfigInfo;
            }

            return vmConfigInfo ?? (VimApi.VirtualMachineConfigInfo)EsxServer.GetDynamicProperty(snap.Mor, ConfigKey);
        }

        /// <summary>
        /// Runs the given spec as one task. Failures are logged with the VM name and rethrown
        /// unchanged; SaveExtraConfigurationFields, EnableChangeBlockTracking, AddNetworkAdapter
        /// and SetPbmProfiles all rely on this.
        /// </summary>
        public void Reconfig(VimApi.VirtualMachineConfigSpec virtualMachineConfigSpec, CancellationToken cancellationToken)
        {
            try
            {
                ExecuteTask(service => service.ReconfigVM_Task(Mor, virtualMachineConfigSpec), cancellationToken);
            }
            catch (Exception e)
            {
                _logger.Error("Unable to reconfigure VM '{0}': {1}", Name, e.Message);
                throw;
            }
        }

        public void DeleteChangeTrackingFiles(CancellationToken cancellationToken)
        {
            _logger.Debug("Start deleting change tracking files for the '{0}' virtual machine", Name);

            // Every virtual disk is handled in turn. A backing that is not file-based throws, and
            // disks handled before it keep their deletions.
            List<VimApi.VirtualDisk> virtualDisks = Configuration.NativeConfig.hardware.device.OfType<VimApi.VirtualDisk>().ToList();
            foreach (VimApi.VirtualDisk virtualDisk in virtualDisks)
            {
                var virtualDiskInfo = virtualDisk.backing as VimApi.VirtualDeviceFileBackingInfo;
                if (virtualDiskInfo == null)
                {
                    throw new InvalidOperationException("Invalid virtual disk backing info");
                }

                // The datastore is matched by id among the compute resource's datastores, and its
                // browser is used both to search for files and to delete them.
                IEsxDatastore esxDatastore = ComputeResource.Datastores.FirstOrDefault(ds => ds.Id == virtualDiskInfo.datastore.Value);
                VimApi.ManagedObjectReference browser = esxDatastore.DatastoreBrowser;
                var querySpec = new VimApi.HostDatastoreBrowserSearchSpec
                {
                    searchCaseInsensitiveSpecified = true,
                    searchCaseInsensitive = true,
                    matchPattern = new[] { "*-ctk*" }
                };
                string fileName = System.IO.Path.GetFileName(virtualDiskInfo.fileName);
                // For a disk file "[ds1] vm/vm.vmdk" the file name is vm.vmdk and the folder is
                // "[ds1] vm/". Each disk's folder is searched case-insensitively for names
                // matching *-ctk*.
                string folderPath = virtualDiskInfo.fileName.Substring(0, virtualDiskInfo.fileName.Length - fileName.Length);

                VimApi.ManagedObjectReference task = ExecuteTask(service => service.SearchDatastore_Task(browser, folderPath, querySpec), cancellationToken);
                // The search result is read from the finished task's info.result, which is why
                // ExecuteTask returns the task reference.
                var vmuResults = (VimApi.HostDatastoreBrowserSearchResults)EsxServer.GetDynamicProperty(task, "info.result");
                if (vmuResults.file != null)
                {
                    foreach (VimApi.FileInfo fileInfo in vmuResults.file)
                    {
                        _logger.Debug("Deleting change tracking file '{0}'", fileInfo.path);

                        string fileInfoPath = fileInfo.path;
                        // Combining "[ds1] vm/" with "vm-ctk.vmdk" gives "[ds1] vm/vm-ctk.vmdk",
                        // because the folder path already ends with a separator.
                        EsxServer.Query(service => service.DeleteFile(browser, System.IO.Path.Combine(folderPath, fileInfoPath)));
                    }
                }
            }
        }

        public void EnableChangeBlockTracking(CancellationToken cancellationToken)
        {
            // All snapshots are removed before the reconfiguration is sent. If their removal
            // fails, the method throws before tracking is changed.
            RemoveAllSnapshots(cancellationToken);
            var spec = new VimApi.VirtualMachineConfigSpec
            {
                changeTrackingEnabled = true,
                changeTrackingEnabledSpecified = true,
                deviceChange = new VimApi.VirtualDeviceConfigSpec[0],
            };
            Reconfig(spec, cancellationToken);
        }

        public IEsxDatastore GetDatastore()
        {
            // Finds the datastore holding the VM's configuration file, or returns null when the VM
            // has no compute resource or the name matches nothing.
            return GetDatastore(GetComputeResource());
        }

        public void AddNetworkAdapter(string targetSwitchName, CancellationToken cancellationToken)
        {
            // search for a pre-existing device, unfortunately this is valid for a specific form of the OS
            VimApi.VirtualEthernetCard ethernetCard = Configuration.NativeConfig.hardware.device.Any(d => d is VimApi.VirtualE1000) ? (VimApi.VirtualEthernetCard) new VimApi.VirtualE1000() : new VimApi.VirtualPCNet32();
            ethernetCard.backing = new VimApi.VirtualEthernetCardNetworkBackingInfo()
            {
                deviceName = targetSwitchName
            };

            // With the "generated" address type no MAC address is given here, so the server
            // assigns one.
            ethernetCard.addressType = "generated";
            ethernetCard.key = 4;

            var spec = new VimApi.VirtualDeviceConfigSpec
            {
                device = ethernetCard,
                operation =  VimApi.VirtualDeviceConfigSpecOperation.add,
                operationSpecified = true,
            };
            
            Reconfig(new VimApi.VirtualMachineConfigSpec
            {
                deviceChange = new[] { spec },
            }, cancellationToken);
        }

        public IEsxDatacenter GetDatacenter()
        {
            // Returns the first datacenter owning a compute resource that either hosts the VM's
            // vApp or has a resource pool listing this VM, compared with ==. It returns null when
            // nothing matches.
            IEsxVirtualApp virtualApp = EsxServer.VirtualApps.FirstOrDefault(x => x.Id == VirtualAppId);

            return EsxServer.Datacenters.FirstOrDefault(dc =>
            {
                return dc.ComputeResources.FirstOrDefault(cr =>
                {
                    if (virtualApp != null && virtualApp.ComputeResourceId == cr.Id)
                    {
                        return true;
                    }

                    return cr.ResourcePools.Any(rp => rp.VirtualMachines.Any(vm =>
                        vm as EsxVirtualMachine == this));
                }) != null;
            });
        }

        public PbmObjectStorageProfileCollection GetPbmProfiles(IEnumerable<VimApi.VirtualDisk> esxVirtualDisks)
        {
            // Servers without policy-based management support return an empty collection and make
            // no query.
            if (!EsxServer.IsPbmSupported)
            {
                return new PbmObjectStorageProfileCollection();
            }

            PbmObjectStorageProfileCollection storageProfiles;
            try
            {
                // Each mount id is "<VM id>:<disk key>", for example "vm-42:2000".
                IEnumerable<string> mountIds =
                    esxVirtualDisks.Select(disk => string.Format("{0}:{1}", Mor.Value, disk.key));

                storageProfiles = EsxServer.PbmConnection.GetAssociatedProfiles(Mor.Value, mountIds, EsxServer.ServerUuid);
            }
            catch (PbmProfileQueryFailedException e)
            {
                _logger.ErrorException(e, "Failed to obtain storage profiles for virtual machine '{0}' on server '{1}'", Name,
                    EsxServer.Server);

                storageProfiles = new PbmObjectStorageProfileCollection();
            }

            return storageProfiles;
        }

        public void SetPbmProfiles(PbmObjectStorageProfileCollection storageProfiles,
            IEnumerable<VimApi.VirtualDisk> virtualDisks, CancellationToken cancellationToken)
        {
            // The storage profiles for the VM and the given disks go into one spec that is applied
            // with a single Reconfig.
            VimApi.VirtualMachineConfigSpec spec =
                EsxVirtualMachineConfiguration.CreateVirtualMachineStorageProfileConfigSpec(storageProfiles, virtualDisks);

            Reconfig(spec, cancellationToken);
        }

        /// <summary>
        /// Stores the status on this instance only; nothing is sent to the server.
        /// </summary>
        public void UpdateConfigurationSetupStatus(ConfigurationSetupStatus configurationSetupStatus)
        {
            this.ConfigurationSetupStatus = configurationSetupStatus;
        }

        internal override void SetProperty(string name, object value)
        {
            // The base class stores the value first, and this switch then derives the typed fields
            // from it. A value that is not a managed object reference leaves ResourcePoolId or
            // VirtualAppId null.
            base.SetProperty(name, value);

            var mor = value as VimApi.ManagedObjectReference;

            switch (name)
            {
                case "resourcePool":
                    ResourcePoolId = mor != null ? mor.Value : null;
                    break;
                case ConfigKey:
                    var configInfo = value as VimApi.VirtualMachineConfigInfo;
                    // A config value of any other type leaves Uuid and ExtraConfiguration as they
                    // were.
                    if (configInfo != null)
                    {
                        Uuid = configInfo.uuid;
                        SetExtraConfig(configInfo.extraConfig);
                    }
                    break;
                case "parentVApp":
                    VirtualAppId = mor != null ? mor.Value : null;

                    break;
                case "summary.runtime.consolidationNeeded":
                    // Unboxed directly, so the value must be a boolean; a null value throws.
                    IsConsolidationNeeded = (bool)value;
                    break;
                case "summary.runtime.connectionState":
                    // Only the orphaned state sets the flag; every other connection state clears
                    // it.
                    IsOrphaned = VimApi.VirtualMachineConnectionState.orphaned == (VimApi.VirtualMachineConnectionState)value;
                    break;
                default:
                    // Any snapshot layout change empties the cached list. GetSnapshots and
                    // GetSnapshotNames then reload it on their next call.
                    if (name.StartsWith("layout.snapshot", StringComparison.OrdinalIgnoreCase))
                    {
                        _snapDataList.Clear();
                    }

                    break;
            }
        }

        /// <summary>
        /// Speeds are fixed by card type. PCNet32 gives 10,000,000 bits per second, E1000 and
        /// E1000e give 1,000,000,000, and every other type gives 10,000,000,000.
        /// </summary>
        private static long GetSpeedInBitsPerSecond(VimApi.VirtualEthernetCard virtualEthernetCard)
        {
            const long tenMbit = 10000000;
            const long gbit = tenMbit * 100;
            const long tenGbit = gbit * 10;

            if (virtualEthernetCard is VimApi.VirtualPCNet32)
            {
                return tenMbit;
            }

            if (virtualEthernetCard is VimApi.VirtualE1000 || virtualEthernetCard is VimApi.VirtualE1000e)
            {
                return gbit;
            }

            //aka VirtualVmxnet3, VirtualVmxnet2, VirtualVmxnet
            return tenGbit;
        }

        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "Datastore",
            Justification = "Term is correct")]
        private IEsxDatastore GetDatastore(IEsxComputeResource cr)
        {
            if (cr == null)
            {
                return null;
            }

            VimApi.VirtualMachineConfigSummary summaryConfig = GetVirtualMachineSummaryConfigInfo();

            string dsname = summaryConfig.vmPathName.Substring(1, summaryConfig.vmPathName.IndexOf(']') - 1);
            IEsxDatastore esxDatastore = cr.Datastores.FirstOrDefault(x => x.Name == dsname);
            return esxDatastore;
        }

        /// <summary>
        /// Powers the VM off and waits for the task. An InvalidPowerState fault whose existing
        /// state is poweredOff counts as success. Any remote fault also counts as success when a
        /// fresh check finds the VM not powered on. A suspended VM counts as on, so its fault is
        /// rethrown.
        /// </summary>
        private void PowerOff(CancellationToken cancellationToken)
        {
            try
            {
                ExecuteTask(service => service.PowerOffVM_Task(Mor), cancellationToken);
            }
            catch (EsxRemoteException e)
            {
                var faultInfo = e.MethodFault as VimApi.InvalidPowerState;
                if (faultInfo != null && faultInfo.existingState == VimApi.VirtualMachinePowerState.poweredOff ||
                    !IsPoweredOn())
                {
                    _logger.Info("The VM '{0}' is already powered off: {1}", Name, e.Message);
                    return;
                }

                _logger.Error("Unable to power off VM '{0}': {1}", Name, e.Message);
                throw;
            }
            catch (Exception e)
            {
                _logger.Error("Unable to power off VM '{0}': {1}", Name, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Under the task lock: waits for tasks already running on the VM, starts the new task,
        /// then waits for it. Each progress report triggers a check for pending VM questions. The
        /// lock is held for the whole wait, so another thread calling into this instance blocks
        /// until the task ends.
        /// </summary>
        private VimApi.ManagedObjectReference ExecuteTask(Func<VimApi.VimService, VimApi.ManagedObjectReference> startTaskMethod, CancellationToken cancellationToken)
        {
            lock (_taskExecutionGate)
            {
                EsxServer.WaitForRunningTasks(Mor, cancellationToken);

                VimApi.ManagedObjectReference task = EsxServer.Query(startTaskMethod);
                EsxServer.WaitForTaskCompletion(task, (a, b) => AnswerQuestionsIfAny(), cancellationToken);

                return task;
            }
        }
        
        private void AnswerQuestionsIfAny(VimApi.VirtualMachineQuestionInfo question = null)
        {
            lock (_answerQuestionGate)
            {
                // A question passed in is used as it is; with none, the current question is read
                // fresh from the server.
                question = question ?? (VimApi.VirtualMachineQuestionInfo)EsxServer.GetDynamicProperty(Mor, SummaryRuntimeQuestionKey);

                if (question == null)
                {
                    return;
                }

                VimApi.ElementDescription[] choices = question.choice.choiceInfo;
                // The default index wins when present. For choices Yes and No with default index 1
                // the key of No is sent, and without an index the first choice, Yes, is sent. An
                // empty choice list is only logged.
                VimApi.ElementDescription defaultAnswer = choices.FirstOrDefault();

                // Since default index can be null, we should check it firstly
                if (question.choice.defaultIndexSpecified)
                {
                    defaultAnswer = choices[question.choice.defaultIndex];
                }

                if (defaultAnswer != null)
                {
                    _logger.Debug("Answering on question '{0}' for VM '{1}' the answer is '{2}'.", question.text, Name,
                        defaultAnswer.label);
                    EsxServer.AnswerQuestion(Mor, question.id, defaultAnswer.key);
                }
                else
                {
                    _logger.Debug(
                        "There is a pending answer on question '{0}' for VM '{1}' which cannot be answered automatically. It may prevent task execution.",
                        question.text, Name);
                }
            }
        }

        /// <summary>
        /// Rebuilds the dictionary from scratch, so a null list leaves it empty. Keys compare
        /// case-sensitively here. For a duplicate key the first value stays and the later one is
        /// only logged.
        /// </summary>
        private void SetExtraConfig(IEnumerable<VimApi.OptionValue> extraConfig)
        {
            ExtraConfiguration.Clear();

            if (extraConfig == null)
            {
                return;
            }

            foreach (VimApi.OptionValue optionValue in extraConfig)
            {
                if (!ExtraConfiguration.ContainsKey(optionValue.key))
                {
                    ExtraConfiguration.Add(optionValue.key, optionValue.value);
                }
                else
                {
                    _logger.Warn("Duplicate of extra configuration for key {0}. Stored value: {1}, new value: {2}, virtual machine id {3}",
                        optionValue.key, ExtraConfiguration[optionValue.key], optionValue.value, Id);
                }
            }
        }

        private void MakeDirectory(IEsxComputeResource computeResource, string directoryPath, string datastoreId)
        {
            _logger.Debug("Trying to create directory '{0}' on the datastore with id '{1}'", directoryPath, datastoreId);

            IEsxDatastore datastore = computeResource.Datastores.FirstOrDefault(ds => ds.Id == datastoreId);
            if (datastore == null)
            {
                throw new VcenterException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.DatastoreNotFoundExep, datastoreId));
            }

            // The datacenter is the one whose compute resources contain the given resource. The
            // file manager call needs its reference to resolve the datastore path.
            IEsxDatacenter datacenter = EsxServer.Datacenters.FirstOrDefault(dc => dc.ComputeResources.Contains(computeResource));
            if (datacenter == null)
            {
                throw new VcenterException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.CouldNotFindDatacenter));
            }

            VimApi.ManagedObjectReference fileManager = EsxServer.Connection.ServiceContent.fileManager;
            if (fileManager == null)
            {
                throw new VcenterException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.FailedToGetManagedObjectReference, "fileManager"));
            }

            // The path has no space after the bracket: datastore "ds1" and directory "vm01" give
            // "[ds1]vm01".
            string name = string.Format(CultureInfo.InvariantCulture, "[{0}]{1}", datastore.Name, directoryPath);

            try
            {
                // Passes true for creating parent directories, so nested directory paths are
                // created in one call.
                EsxServer.Query(service => service.MakeDirectory(fileManager, name, datacenter.Mor, true, true));
                _logger.Debug("Directory '{0}' was successfully created on the datastore with id {1}", name, datastoreId);
            }
            catch (SoapException e)
            {
                // An existing directory is treated as success. Any other SOAP fault is logged and
                // rethrown as VcenterException without an inner exception. Non-SOAP exceptions
                // pass through untouched.
                if (CheckRecievedFaultType(typeof(VimApi.FileAlreadyExists), e))
                {
                    _logger.Info("Directory '{0}' is already exists on the datastore with id '{1}'", name, datastoreId);
                    return;
                }

                string message = SafeFormatter.Format(VirtualizationLocalization.Culture,
                    VirtualizationLocalization.FailedToCreateDirectory, directoryPath, datastore.Name, e.Message);
                _logger.ErrorException(e, message);

                throw new VcenterException(message);
            }
        }

        private VimApi.VirtualMachineConfigSummary GetVirtualMachineSummaryConfigInfo()
        {
            // Served from the property cache without a forced refresh. A null value becomes
            // VcenterException, which GetDatastore relies on.
            var summaryConfig = (VimApi.VirtualMachineConfigSummary)GetOrSetCachedProperty(SummaryConfigKey, false);
            if (summaryConfig == null)
            {
                throw new VcenterException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.FailedToGetVirtualMachine1, Mor.Value));
            }

            return summaryConfig;
        }

        private VimApi.VirtualMachineRuntimeInfo GetVirtualMachineRuntimeinfo(bool forceCacheUpdate = false)
        {
            // Reads the runtime part of the summary from the cache, refreshed only when
            // forceCacheUpdate is set. A null value becomes VcenterException.
            var runtimeInfo = (VimApi.VirtualMachineRuntimeInfo)GetOrSetCachedProperty(SummaryRuntimeKey, forceCacheUpdate);
            if (runtimeInfo == null)
            {
                throw new VcenterException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.FailedToGetVirtualMachine1, Mor.Value));
            }

            return runtimeInfo;
        }

        private VimApi.VirtualMachineSummary GetVirtualMachineSummary(bool forceCacheUpdate = false)
        {
            var summary = (VimApi.VirtualMachineSummary)GetOrSetCachedProperty(SummaryKey, forceCacheUpdate);
            if (summary == null)
            {
                throw new VcenterException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.FailedToGetVirtualMachine1, Mor.Value));
            }

            // The question carried in the summary is answered without another fetch. When it is
            // null, AnswerQuestionsIfAny reads the question from the server instead.
            AnswerQuestionsIfAny(summary.runtime.question);

            return summary;
        }

        private VimApi.VirtualMachineStorageInfo GetVirtualMachineStorageInfo()
        {
            // Always read from the cache without a forced refresh. A null value becomes
            // VcenterException.
            var storage = (VimApi.VirtualMachineStorageInfo)GetOrSetCachedProperty(StorageKey, false);
            if (storage == null)
            {
                throw new VcenterException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.FailedToGetVirtualMachine1, Mor.Value));
            }

            return storage;
        }

        private void RefreshSnapshotList()
        {
            // The field is replaced before the server is queried, so a failed query leaves the
            // list empty rather than holding the old entries.
            _snapDataList = new List<EsxVirtualMachineSnapshot>();

            VimApi.ObjectContent[] objectContents = EsxServer.GetObjectProperties(null, Mor, new[] { "snapshot" });

            VimApi.VirtualMachineSnapshotInfo objectcontents = null;

            // Only the first object and its first property are read. When the property is absent,
            // which the code treats as no snapshots, the list stays empty.
            if (objectContents != null && objectContents.Length > 0)
            {
                VimApi.ObjectContent objectContent = objectContents[0];
                VimApi.DynamicProperty[] propSet = objectContent.propSet;

                if (propSet != null && propSet.Length > 0)
                {
                    objectcontents = (VimApi.VirtualMachineSnapshotInfo)propSet[0].val;

                    VimApi.VirtualMachineSnapshotTree[] snapTree = objectcontents.rootSnapshotList;
                    TraverseSnapshotTree(snapTree);
                }
            }
        }

        /// <summary>
        /// Depth-first pre-order: each snapshot is added before its children, and the children come
        /// before the next sibling. A tree A with child B, which has child C, followed by a root D,
        /// yields A, B, C, D.
        /// </summary>
        private void TraverseSnapshotTree(IEnumerable<VimApi.VirtualMachineSnapshotTree> snapTree)
        {
            if (snapTree == null)
            {
                return;
            }

            foreach (VimApi.VirtualMachineSnapshotTree snapshotTree in snapTree)
            {
                _snapDataList.Add(new EsxVirtualMachineSnapshot(EsxServer, snapshotTree.snapshot, snapshotTree.name, snapshotTree.quiesced));

                VimApi.VirtualMachineSnapshotTree[] childTree = snapshotTree.childSnapshotList;
                TraverseSnapshotTree(childTree);
            }
        }

        /// <summary>
        /// Reads the config fresh from the server on each call. A null result or a SOAP fault
        /// becomes VcenterException, and other exceptions pass through.
        /// </summary>
        private VimApi.VirtualMachineConfigInfo GetVirtualMachineConfigInfo()
        {
            VimApi.VirtualMachineConfigInfo configInfo;

            if (TryGetVirtualMachineConfigInfo(out configInfo))
            {
                return configInfo;
            }

            throw new VcenterException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.FailedToGetVirtualMachine, Mor.Value));
        }

        /// <summary>
        /// Only SoapException is caught and logged; the caller then sees false with a null
        /// configInfo.
        /// </summary>
        private bool TryGetVirtualMachineConfigInfo(out VimApi.VirtualMachineConfigInfo configInfo)
        {
            try
            {
                configInfo = (VimApi.VirtualMachineConfigInfo)EsxServer.GetDynamicProperty(Mor, ConfigKey);
                return configInfo != null;
            }
            catch (SoapException exception)
            {
                _logger.ErrorException(exception, "Failed to get virtual machine configuration");
                configInfo = null;
                return false;
            }
        }

        private IEsxComputeResource GetComputeResource()
        {
            // The vApp's compute resource wins first. Otherwise the first compute resource with a
            // resource pool listing this VM is returned, compared with ==. The whole inventory is
            // walked on each call, and the result is null when nothing matches.
            IEsxVirtualApp virtualApp = EsxServer.VirtualApps.FirstOrDefault(x => x.Id == VirtualAppId);

            return EsxServer.Datacenters
                .SelectMany(dc => dc.ComputeResources)
                .FirstOrDefault(cr =>
                                {
                                    if (virtualApp != null && virtualApp.ComputeResourceId == cr.Id)
                                    {
                                        return true;
                                    }

                                    return cr.ResourcePools.Any(
                                        rp => rp.VirtualMachines.Any(vm => vm as EsxVirtualMachine == this));
                                });
        }

        /// <summary>
        /// Returns the first host, in datacenter and compute-resource order, whose VM list contains
        /// this VM compared with ==. It returns null when no host lists it.
        /// </summary>
        private IEsxHostSystem GetHostSystem()
        {
            IEsxHostSystem result = null;
            foreach (IEsxDatacenter esxDatacenter in EsxServer.Datacenters)
            {
                foreach (IEsxComputeResource esxComputeResource in esxDatacenter.ComputeResources)
                {
                    foreach (IEsxHostSystem esxHostSystem in esxComputeResource.HostSystems)
                    {
                        if (esxHostSystem.VirtualMachines.Any(vm => vm as EsxVirtualMachine == this))
                        {
                            result = esxHostSystem;
                        }

                        if (result != null)
                        {
                            break;
                        }
                    }
                }

                if (result != null)
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the location from inventory searches. Without a compute resource,
        /// ComputeResourceId and DatacenterId stay null. DatastoreId is filled only in the full
        /// form and only when a compute resource was found.
        /// </summary>
        private EsxVirtualMachineLocation GetLocation(bool isShortLocation = false)
        {
            var location = new EsxVirtualMachineLocation();
            location.Name = Name;

            IEsxComputeResource cr = GetComputeResource();
            location.Id = Id;
            location.Server = EsxServer.Server;
            location.Port = EsxServer.Port;
            location.ComputeResourceId = cr != null ? cr.Id : (string)null;

            IEsxDatacenter datacenter = EsxServer.Datacenters.FirstOrDefault(dc => dc.ComputeResources.Contains(cr));
            location.DatacenterId = datacenter != null ? datacenter.Id : (string)null;
            location.ResourcePoolId = ResourcePoolId;
            location.FolderId = FolderId;

            if (!isShortLocation && cr != null)
            {
                IEsxDatastore dataStore = GetDatastore(cr);
                location.DatastoreId = dataStore != null ? dataStore.Id : (string)null;
            }
            return location;
        }

        /// <summary>
        /// Compares the xsi:type attribute of the first element in the fault detail with the fault
        /// type's simple class name, for example FileAlreadyExists. It returns false when there is
        /// no detail or the first child is not an element.
        /// </summary>
        private static bool CheckRecievedFaultType(Type faultType, SoapException exception)
        {
            if (exception.Detail == null)
            {
                return false;
            }

            var faultNode = exception.Detail.FirstChild as XmlElement;
            if (faultNode != null)
            {
                string typeAttr = faultNode.GetAttribute("type", @"http://www.w3.org/2001/XMLSchema-instance");
                return (typeAttr == faultType.Name);
            }

            return false;
        }

        /// <summary>
        /// Collects every address of every guest network interface, in order and with duplicates
        /// kept, from the cached guest property. Interfaces without an address list are skipped,
        /// and a missing guest or network list gives an empty collection.
        /// </summary>
        private StringCollection GetAllIpAddresses(bool forceCacheUpdate = false)
        {
            var addresses = new StringCollection();
            var guestInfo = (VimApi.GuestInfo)GetOrSetCachedProperty(GuestKey, forceCacheUpdate);

            if (guestInfo != null && guestInfo.net != null)
            {
                foreach (var ip in guestInfo.net.Where(x => x.ipAddress != null).SelectMany(x => x.ipAddress))
                {
                    addresses.Add(ip);
                }
            }

            return addresses;
        }

        /// <summary>
        /// Requires base equality and an ordinal match of ResourcePoolId. Two null pool ids count
        /// as equal.
        /// </summary>
        private bool Equals(EsxVirtualMachine other)
        {
            return base.Equals(other) && string.Equals(ResourcePoolId, other.ResourcePoolId);
        }
    }
}
