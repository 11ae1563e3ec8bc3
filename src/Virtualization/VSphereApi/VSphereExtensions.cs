namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using Replay.Common.Contracts;
    using Replay.Common.Contracts.Virtualization.VSphereApi;

    /// <summary>
    ///     Contains VMware Virtual Machine specific extensions.
    /// </summary>
    public static class VSphereExtensions
    {
        /// <summary>
        ///     The name of the extra configuration variable where the agent ID is stored on the ESX virtual machine.
        /// </summary>
        public const string EsxVirtualMachineAgentIdName = "ddprr-apprecovery-agent-id";

        /// <summary>
        ///     The name of the extra configuration variable where the core ID is stored on the ESX virtual machine.
        /// </summary>
        public const string EsxVirtualMachineCoreIdName = "ddprr-apprecovery-core-id";

        /// <summary>
        /// The VM's <see cref="EsxVirtualMachineBase.Uuid"/>.
        /// </summary>
        public const string EsxVirtualMachineProtectedUuid = "ddprr-apprecovery-protected-uuid";

        /// <summary>
        ///     The name of the extra configuration variable where the virtual machine locked state is stored on the ESX 
        ///        virtual machine.
        /// </summary>
        public const string EsxVirtualMachineIsLocked = "ddprr-apprecovery-is-locked";

        /// <summary>
        /// The name of the extra configuration variable where the epoch is stored on the ESX virtual machine.
        /// </summary>
        public const string EsxVirtualMachineEpoch = "ddprr-apprecovery-epoch";

        /// <summary>
        /// The name of the pattern for the extra configuration variable where the restored agent's changeId is stored on 
        /// the ESX virtual machine.
        /// </summary>
        public const string EsxVirtualMachineRestoredChangedIdFormat = "ddprr-apprecovery-restoredchangeid-{0}";

        /// <summary>
        ///     Gets the RapidRecovery Virtual Machine specific VMX keys.
        /// </summary>
        public static ReadOnlyCollection<string> RapidRecoveryVmxKeys => new ReadOnlyCollection<string>(new List<string>
                                                                                                        {
                                                                                                            EsxVirtualMachineAgentIdName,
                                                                                                            EsxVirtualMachineCoreIdName,
                                                                                                            EsxVirtualMachineProtectedUuid,
                                                                                                            EsxVirtualMachineIsLocked,
                                                                                                            EsxVirtualMachineEpoch,
                                                                                                            EsxVirtualMachineRestoredChangedIdFormat
                                                                                                        });

        /// <summary>
        ///     Locates the currently cached agent ID.
        /// </summary>
        /// <param name="vm">Virtual machine.</param>
        /// <returns>Agent ID.</returns>
        public static Guid GetCachedAgentId(this IEsxVirtualMachine vm)
        {
            // An empty GUID means "not cached"; a missing key, a null value or an unparsable
            // string all leave it empty and trigger the fallback below.
            var agentId = Guid.Empty;
            if (vm.ExtraConfiguration.ContainsKey(EsxVirtualMachineAgentIdName))
            {
                // The raw value is passed as-is; ParseId casts it to string, so a non-string value
                // stored under this key throws InvalidCastException instead of falling back.
                agentId = ParseId(vm.ExtraConfiguration[EsxVirtualMachineAgentIdName]);
            }

            // Falls back to LoadExtraConfigurationField only when the cached dictionary gave no
            // usable ID, so a valid cached value avoids that call.
            return agentId != Guid.Empty ? agentId : vm.GetAgentId();
        }

        /// <summary>
        ///     Gets the agent ID from the cached extra configuration.
        /// </summary>
        /// <param name="vm">Virtual machine.</param>
        /// <returns>Agent ID.</returns>
        public static Guid GetAgentId(this IEsxVirtualMachine vm)
        {
            // Returns Guid.Empty when the field is absent or not a valid GUID string; callers
            // treat empty as "no agent".
            object agentId = vm.LoadExtraConfigurationField(EsxVirtualMachineAgentIdName);
            return ParseId(agentId);
        }

        /// <summary>
        /// Gets the UUID that the VM was protected under.
        /// </summary>
        /// <param name="vm">Virtual machine.</param>
        /// <returns>Protected UUID.</returns>
        public static string GetProtectedUuid(this IEsxVirtualMachine vm)
        {
            object protectedId = vm.LoadExtraConfigurationField(EsxVirtualMachineProtectedUuid);
            // Null when the field was never written, so IsUuidProtected returns false for a VM
            // with a non-null Uuid that was never protected.
            return protectedId?.ToString();
        }

        /// <summary>
        /// Updates the VM's <see cref="EsxVirtualMachineProtectedUuid"/> value from 
        /// <see cref="EsxVirtualMachineBase.Uuid"/>.
        /// </summary>
        /// <param name="vm">Virtual machine.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public static void UpdateProtectedUuid(this IEsxVirtualMachine vm, CancellationToken cancellationToken)
        {
            // Skips the write when the cached value already matches, which avoids a needless
            // reconfiguration of the VM when nothing would change.
            if (vm.ExtraConfiguration.ContainsKey(EsxVirtualMachineProtectedUuid) &&
                vm.ExtraConfiguration[EsxVirtualMachineProtectedUuid] != null &&
                vm.ExtraConfiguration[EsxVirtualMachineProtectedUuid].ToString() == vm.Uuid)
            {
                // VM already has correctly cached id.
                return;
            }

            // The write happens when the key is missing, null or holds a different UUID, for
            // example after the VM was cloned or re-registered with a new Uuid.
            vm.SaveExtraConfigurationFields(new Dictionary<string, object>
                                            {
                                                { EsxVirtualMachineProtectedUuid, vm.Uuid }
                                            }, cancellationToken);
        }

        /// <summary>
        /// Determines whether the VM has the same UUID as the one it was protected under.
        /// </summary>
        /// <param name="vm">Virtual machine.</param>
        /// <returns>Whether the VM was protected under the same UUID it is now defined in vCenter.</returns>
        public static bool IsUuidProtected(this IEsxVirtualMachine vm)
        {
            // An ordinal string comparison: a UUID differing only in letter case counts as not
            // protected.
            string protectedUuid = vm.GetProtectedUuid();
            return vm.Uuid == protectedUuid;
        }

        /// <summary>
        /// Performs a lookup across recovery given an enumerable set of paths.
        /// </summary>
        /// <param name="esxServer"></param>
        /// <param name="uris"></param>
        /// <returns>Returns enumerable source of Machines found in the recovery, paths without machines found are omitted.</returns>
        public static IEnumerable<IEsxVirtualMachine> FindVirtualMachines(this IEsxServerInternal esxServer, IEnumerable<Uri> uris)
        {
            // For each URI this runs a linear scan over every VM and builds each VM's short
            // summary, so the cost is URIs times VMs. Results keep the URI order, and a VM
            // matching two URIs is yielded twice.
            return uris
                    .Select(uri => new
                                   {
                                       uri,
                                       vm = esxServer.VirtualMachines.FirstOrDefault(o => o.GetShortSummary().Location.Uri == uri)
                                   })
                    .Where(a => a.vm != null)
                    .Select(a => a.vm);
        }

        /// <summary>
        ///     Gets the core ID from the virtual machine cached extra configuration fields.
        /// </summary>
        /// <param name="vm">Virtual machine.</param>
        /// <returns>Core ID.</returns>
        public static Guid GetCoreId(this IEsxVirtualMachine vm)
        {
            // Returns Guid.Empty when no core ID is stored or the value is not a GUID string.
            object coreId = vm.LoadExtraConfigurationField(EsxVirtualMachineCoreIdName);
            return ParseId(coreId);
        }

        /// <summary>
        ///     Sets the core ID into the virtual machine extra configuration fields.
        /// </summary>
        /// <param name="vm">Virtual machine.</param>
        /// <param name="coreId">Core ID.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public static void SetCoreId(this IEsxVirtualMachine vm, Guid coreId, CancellationToken cancellationToken)
        {
            // The GUID is stored in its default "D" form, which ParseId reads back.
            vm.SaveExtraConfigurationFields(new Dictionary<string, object> { { EsxVirtualMachineCoreIdName, coreId.ToString() } }, cancellationToken);
        }

        /// <summary>
        /// Sets the core ID and the agent ID into the virtual machine extra configuration fields in a single write to
        /// the VMX file.
        /// </summary>
        /// <param name="vm">Virtual machine.</param>
        /// <param name="coreId">Core ID.</param>
        /// <param name="agentId">Agent ID.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <remarks>
        /// Use caution when setting VM properties in raw VM configurations. Only a single virtual machine modification
        /// is permitted for a virtual machine at a single instant in time. Raw VM configurations, including properties
        /// in the VM's VMX file, must be modified ATOMICALLY.
        /// 
        /// Get the existing VMX file settings and write the agent and core IDs in the same transaction. This gives
        /// better concurrency over using SaveExtraConfigurationField twice.
        /// </remarks>
        public static void SetCoreIdAndAgentId(this IEsxVirtualMachine vm, Guid coreId, Guid agentId, CancellationToken cancellationToken)
        {
            // LoadExtraConfigurationVariables is not needed, the lazy initialization of the VMX extra configuration is going to do it.
            vm.SaveExtraConfigurationFields(new Dictionary<string, object>
                                            {
                                                { EsxVirtualMachineCoreIdName, coreId.ToString() },
                                                { EsxVirtualMachineAgentIdName, agentId.ToString() },
                                                { EsxVirtualMachineProtectedUuid, vm.Uuid }
                                            }, cancellationToken);
        }

        /// <summary>
        /// Gets the virtual machines epoch from the VM cached extra configuration fields
        /// </summary>
        /// <param name="vm"></param>
        /// <returns></returns>
        public static uint GetEpoch(this IEsxVirtualMachine vm)
        {
            // A missing, negative, non-numeric or over-range value all read as epoch 0, so 0
            // cannot be told apart from "never set".
            object epoch = vm.LoadExtraConfigurationField(EsxVirtualMachineEpoch);
            // TryParse here uses the current culture while SetEpoch writes with the invariant
            // culture; plain digit strings parse the same in both.
            if (epoch != null && uint.TryParse(epoch.ToString(), out uint result))
            {
                return result;
            }

            return default;
        }

        /// <summary>
        /// Sets the epoch into the cached extra configuration fields
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="value"></param>
        /// <param name="cancellationToken"></param>
        public static void SetEpoch(this IEsxVirtualMachine vm, uint value, CancellationToken cancellationToken)
        {
            // Stored as an invariant-culture decimal string, for example 42 becomes "42".
            vm.SaveExtraConfigurationFields(new Dictionary<string, object> { { EsxVirtualMachineEpoch, value.ToString(CultureInfo.InvariantCulture) } }, cancellationToken);
        }

        /// <summary>
        /// Sets the agent changeId for the specified disk into the cached extra configuration fields
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="diskName"></param>
        /// <param name="changeId"></param>
        /// <param name="cancellationToken"></param>
        public static void SetRestoredChangeId(this IEsxVirtualMachine vm, string diskName, string changeId, CancellationToken cancellationToken)
        {
            // One key per disk; for disk "scsi0:0" the key is
            // "ddprr-apprecovery-restoredchangeid-scsi0:0". A later call for the same disk
            // overwrites the earlier change ID.
            vm.SaveExtraConfigurationFields(new Dictionary<string, object> { { FormatDiskName(diskName), changeId } }, cancellationToken);
        }

        /// <summary>
        /// Returns the changeId for a specified diskName that is stored as an extraconfigurationfield.
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="diskName"></param>
        /// <returns></returns>
        public static string GetRestoredChangeId(this IEsxVirtualMachine vm, string diskName)
        {
            // Must build the key with the same FormatDiskName as the setter, or the lookup misses.
            object changeId = vm.LoadExtraConfigurationField(FormatDiskName(diskName));
            if (changeId != null)
            {
                // A direct cast: a non-string value under this key throws instead of returning
                // null.
                return (string)changeId;
            }

            // Null when no change ID was recorded for this disk.
            return default;
        }

        /// <summary>
        /// Determines whether a virtual machine is one of the invisible ones. An invisible virtual machine is one that 
        /// is associate with invalid resource pool.
        /// It appears in the root virtual machine folder and is a strand of vCenter internals.
        /// </summary>
        /// <param name="vm">Virtual machine.</param>
        /// <returns>A value indicating whether a virtual machine is one of the invisible ones.</returns>
        public static bool IsInvisibleVirtualMachine(this IEsxVirtualMachine vm)
        {
            // A VM without a host system skips the connection-state checks; only its name and
            // orphan flag decide.
            if (vm.HostSystem !=null)
            {
                // The "unknown" name is matched case-insensitively. A VM on a disconnected or
                // non-responding host counts as invisible even if the VM itself is intact.
                return string.Equals(vm.Name, "unknown", StringComparison.OrdinalIgnoreCase) ||
                   vm.HostSystem.ConnectionState == EsxHostSystemConnectionState.disconnected ||
                   vm.HostSystem.ConnectionState == EsxHostSystemConnectionState.notResponding ||
                   vm.IsOrphaned;
            }
            else
            {
                return string.Equals(vm.Name, "unknown", StringComparison.OrdinalIgnoreCase) ||
                    vm.IsOrphaned;
            }
        }

        /// <summary>
        /// Gets whether the VM is locked
        /// </summary>
        /// <param name="vm"></param>
        /// <returns></returns>
        public static bool IsLocked(this IEsxVirtualMachine vm)
        {
            // TryParse accepts "True"/"False" in any case, which matches what bool.ToString writes
            // in SetIsLocked; any other text reads as unlocked.
            bool result = false;
            object isLocked = vm.LoadExtraConfigurationField(EsxVirtualMachineIsLocked);
            return isLocked != null && bool.TryParse(isLocked.ToString(), out result) && result;
        }

        /// <summary>
        /// Sets whether the VM is locked
        /// </summary>
        /// <param name="vm"></param>
        /// <param name="state"></param>
        /// <param name="cancellationToken"></param>
        public static void SetIsLocked(this IEsxVirtualMachine vm, bool state, CancellationToken cancellationToken)
        {
            vm.SaveExtraConfigurationFields(new Dictionary<string, object> { { EsxVirtualMachineIsLocked, state.ToString() } }, cancellationToken);
        }
        
        /// <summary>
        /// A non-string value throws InvalidCastException at the cast, before the null check. A
        /// null or malformed string yields Guid.Empty.
        /// </summary>
        private static Guid ParseId(object value)
        {
            // Casting null to string is allowed, so a null value reaches TryParse as null and
            // fails there.
            var stringId = (string)value;
            if (value != null && Guid.TryParse(stringId, out var result))
            {
                return result;
            }

            return Guid.Empty;
        }

        /// <summary>
        /// The invariant culture keeps the key text identical on every machine locale.
        /// </summary>
        private static string FormatDiskName(string diskName)
        {
            return string.Format(CultureInfo.InvariantCulture, EsxVirtualMachineRestoredChangedIdFormat, diskName);
        }
    }
}
