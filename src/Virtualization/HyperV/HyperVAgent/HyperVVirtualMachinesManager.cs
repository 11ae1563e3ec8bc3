/*
 * Keeps a registry of Hyper-V virtual machine sessions, each holding a WMI machine object made by
 * the injected factory and keyed by a freshly generated session Guid. A caller first opens a
 * session with GetOrCreateVirtualMachineAndAttach, which matches on location, or with
 * AttachToExistingVirtualMachine, which matches on BIOS serial number. The caller then passes the
 * returned session id to the per-machine operations, most of which check that the id is registered
 * and forward to the wrapped machine object. Each session records when it was last used: reading
 * the wrapped machine or pinging refreshes that time, and RemoveVirtualMachinesWithExpiredPing
 * disposes and drops sessions idle longer than a timeout. Removing or deleting a session, or
 * disposing the manager, disposes the machine objects involved.
 */
namespace Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Threading;

    using Common.Contracts.Metadata.System;
    using Common.Contracts.Virtualization;
    using Common.Contracts.Virtualization.HyperV;
    using Common.Implementation.Utilities.CollectionAlgorithms;

    using Logging;

    using Replay.Localization.Base.Contracts;

    /// <summary>
    /// Hyper-v virtual machines manager
    /// We expect that each virtual machine will appear only once on a hyper-v host. Without such assumption VM lookup code will break
    /// </summary>
    public class HyperVVirtualMachinesManager : IHyperVVirtualMachinesManager, IDisposable
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Session registry keyed by session id, created as a ConcurrentDictionary but used through
        /// IDictionary, so Add throws ArgumentException on a duplicate key. Every key is produced
        /// by Guid.NewGuid, which is why the lookups can treat Guid.Empty as "not found".
        /// </summary>
        private readonly IDictionary<Guid, TimeUsingValue<IHyperVWmiVirtualMachine>> _virtualMachines;
        private readonly IHyperVWmiVirtualMachineFactory _hyperVWmiVirtualMachineFactory;

        /// <summary>
        /// Set once Dispose has run, so a second Dispose call does nothing.
        /// </summary>
        private bool _disposed;

        public HyperVVirtualMachinesManager(IHyperVWmiVirtualMachineFactory hyperVWmiVirtualMachineFactory)
        {
            _virtualMachines = new ConcurrentDictionary<Guid, TimeUsingValue<IHyperVWmiVirtualMachine>>();
            _hyperVWmiVirtualMachineFactory = hyperVWmiVirtualMachineFactory;
        }

        public HyperVVirtualMachineResponse GetOrCreateVirtualMachineAndAttach(
            HyperVVirtualMachineRequest hyperVVirtualMachineRequest,
            string hyperVServer,
            string userName,
            string password,
            uint port,
            CancellationToken cancellationToken)
        {
            HyperVVirtualMachineResponse result = null;
            try
            {
                // Trailing separators are stripped because the session lookup compares locations
                // with exact string equality; for example "D:\VMs\Web\" becomes "D:\VMs\Web" and
                // then matches a session registered with "D:\VMs\Web".
                hyperVVirtualMachineRequest.Location = hyperVVirtualMachineRequest.Location.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                result = GetOrCreateVirtualMachineAndAttachInternal(hyperVVirtualMachineRequest, hyperVServer, userName, password, port, cancellationToken);
                return result;
            }
            catch
            {
                if (result != null)
                {
                    RemoveVirtualMachine(result.SessionId);
                }

                throw;
            }
        }

        public HyperVVirtualMachineResponse AttachToExistingVirtualMachine(
            HyperVVirtualMachineRequest hyperVVirtualMachineRequest,
            string hyperVServer,
            string userName,
            string password,
            uint port,
            CancellationToken cancellationToken)
        {
            // Matches sessions by BIOS serial number, ignoring case, reading through Peek so the
            // scan does not refresh any session's last-use time. SingleOrDefault throws
            // InvalidOperationException if two sessions share the serial, which relies on each
            // machine appearing only once on the host.
            var virtualMachineSearchResult = _virtualMachines.SingleOrDefault(vm => vm.Value.Peek.VirtualMachineBiosSerialNumber.Equals(hyperVVirtualMachineRequest.BiosSerialNumber, StringComparison.OrdinalIgnoreCase));

            Guid virtualMachineId;
            IHyperVWmiVirtualMachine virtualMachine;

            // On no match SingleOrDefault yields a default pair whose Key is Guid.Empty, which
            // never equals a registered key. The new machine object is created with an empty
            // location, because the machine is found by serial number in Attach rather than by
            // path.
            if (virtualMachineSearchResult.Key == default(Guid))
            {
                virtualMachineId = Guid.NewGuid();
                virtualMachine = _hyperVWmiVirtualMachineFactory.Create(
                    hyperVServer,
                    userName,
                    password,
                    string.Empty,
                    port,
                    hyperVVirtualMachineRequest.ExtendedParameters,
                    null,
                    cancellationToken);
            }
            else
            {
                virtualMachineId = virtualMachineSearchResult.Key;
                // Reading Value here refreshes the existing session's last-use time, so
                // reattaching keeps it from expiring.
                virtualMachine = virtualMachineSearchResult.Value.Value;
            }

            // Only a newly generated id is missing from the registry; an existing session is left
            // as it is, so reattaching returns the same session id.
            if (!_virtualMachines.Keys.Contains(virtualMachineId))
            {
                _virtualMachines.Add(virtualMachineId, new TimeUsingValue<IHyperVWmiVirtualMachine>(virtualMachine));
            }

            virtualMachine.Attach(hyperVVirtualMachineRequest.BiosSerialNumber);
            _logger.Debug("Attached to existent VM Bios serial number {0} session id '{1}'", hyperVVirtualMachineRequest.BiosSerialNumber, virtualMachineId);

            // Create basic response
            var response = new HyperVVirtualMachineResponse()
            {
                SessionId = virtualMachineId,
                NewlyCreated = false,
            };

            // Location and name are read back from the machine object after Attach, so the caller
            // learns where the machine found by serial number lives.
            response.RemoteVirtualMachineSettings = new HyperVRemoteVirtualMachineSettings()
            {
                Location = virtualMachine.VirtualMachineLocation,
                Name = virtualMachine.GetVirtualMachineName()
            };

            return response;
        }

        /// <summary>
        /// Disposes the session's machine object and drops it; an unknown id is silently ignored,
        /// but the debug message is logged either way.
        /// </summary>
        public void RemoveVirtualMachine(Guid virtualMachineId)
        {
            RemoveVirtualMachineInternal(virtualMachineId);
            _logger.Debug("Removed VM id '{0}'", virtualMachineId);
        }

        /// <summary>
        /// Delete runs before RemoveVirtualMachine because the removal disposes the machine object,
        /// after which it could no longer delete the machine on the host.
        /// </summary>
        public void DeleteVirtualMachine(Guid virtualMachineId)
        {
            CheckIfVirtualMachineCreated(virtualMachineId);
            _virtualMachines[virtualMachineId].Value.Delete(true);
            RemoveVirtualMachine(virtualMachineId);
            _logger.Debug("Deleted VM id '{0}'", virtualMachineId);
        }

        /// <summary>
        /// True while any session is still registered, whether or not it has expired.
        /// </summary>
        public bool HasPendingVirtualMachines()
        {
            var result = _virtualMachines.Any();
            return result;
        }

        public void RenameVirtualMachine(Guid virtualMachineId, string newVirtualMachineName)
        {
            CheckIfVirtualMachineCreated(virtualMachineId);
            _virtualMachines[virtualMachineId].Value.RenameVirtualMachine(newVirtualMachineName);
        }

        public string GetVirtualMachineName(Guid virtualMachineId)
        {
            CheckIfVirtualMachineCreated(virtualMachineId);
            var result = _virtualMachines[virtualMachineId].Value.GetVirtualMachineName();
            return result;
        }

        public void SetRamMegabytes(Guid virtualMachineId, ulong ramValue)
        {
            CheckIfVirtualMachineCreated(virtualMachineId);
            _virtualMachines[virtualMachineId].Value.SetRamMegabytes(ramValue);
        }

        public void SetProcessorCount(Guid virtualMachineId, ushort processorCount)
        {
            CheckIfVirtualMachineCreated(virtualMachineId);
            _virtualMachines[virtualMachineId].Value.SetProcessorCount(processorCount);
        }

        public void SetAssetTag(Guid virtualMachineId, string assetTag)
        {
            CheckIfVirtualMachineCreated(virtualMachineId);
            _virtualMachines[virtualMachineId].Value.SetAssetTag(assetTag);
        }

        /// <summary>
        /// The maximum processor count is taken from whichever session enumerates first, so any one
        /// open session is enough; with no sessions it throws InvalidOperationException whose
        /// message is formatted with an empty id.
        /// </summary>
        public int GetMaximumProcessorCount(OperatingSystemFamily operatingSystemFamily)
        {
            if (!_virtualMachines.Any())
            {
                throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.VirtualMachineHasNotBeenFound, string.Empty));
            }

            var result = _virtualMachines.Values.First().Value.GetMaximumProcessorCount(operatingSystemFamily);
            return result;
        }

        public void AddNetworkAdapter(Guid virtualMachineId, string networkAdapterName)
        {
            CheckIfVirtualMachineCreated(virtualMachineId);

            _virtualMachines[virtualMachineId].Value.AddNetworkAdapter(networkAdapterName);
        }

        public void AddDvdDrive(Guid virtualMachineId)
        {
            CheckIfVirtualMachineCreated(virtualMachineId);
            _virtualMachines[virtualMachineId].Value.AddDvdDrive();
        }

        public void AddIsoImage(Guid virtualMachineId, string isoPath)
        {
            CheckIfVirtualMachineCreated(virtualMachineId);
            _virtualMachines[virtualMachineId].Value.AddIsoImage(isoPath);
        }

        public void InsertIntegrationServices(Guid virtualMachineId)
        {
            CheckIfVirtualMachineCreated(virtualMachineId);
            _virtualMachines[virtualMachineId].Value.InsertIntegrationServices();
        }

        /// <summary>
        /// Copies the machine's networks into a new collection; the id check runs after the empty
        /// collection is built, so an unknown id still throws before anything is returned.
        /// </summary>
        public VirtualNetworksCollection GetAvailableVirtualNetworks(Guid virtualMachineId)
        {
            var result = new VirtualNetworksCollection();
            CheckIfVirtualMachineCreated(virtualMachineId);
            var networks = _virtualMachines[virtualMachineId].Value.GetAvailableVirtualNetworks();
            foreach (var network in networks)
            {
                result.Add(network);
            }

            return result;
        }

        public VirtualDiskCollection GetVirtualDisks(Guid virtualMachineId)
        {
            var result = new VirtualDiskCollection();
            CheckIfVirtualMachineCreated(virtualMachineId);
            // The disks are copied one by one into a new collection, as for the networks above.
            var disks = _virtualMachines[virtualMachineId].Value.GetVirtualDisks(true);
            foreach (var disk in disks)
            {
                result.Add(disk);
            }

            return result;
        }

        public VirtualDiskWithSnapshotsCollection GetVirtualDisksWithSnapshots(Guid virtualMachineId)
        {
            CheckIfVirtualMachineCreated(virtualMachineId);
            var result = _virtualMachines[virtualMachineId].Value.GetVirtualDisksWithSnapshots();
            return result;
        }

        public void AttachVirtualDisk(Guid virtualMachineId, string diskPath, VirtualMachineStorageController storageController)
        {
            CheckIfVirtualMachineCreated(virtualMachineId);
            _virtualMachines[virtualMachineId].Value.AttachVirtualDisk(diskPath, storageController);
        }

        public void DetachVirtualDisk(Guid virtualMachineId, string diskPath)
        {
            CheckIfVirtualMachineCreated(virtualMachineId);
            _virtualMachines[virtualMachineId].Value.DetachVirtualDisk(diskPath, true);
        }

        public int GetSnapshotsCount(Guid virtualMachineId)
        {
            CheckIfVirtualMachineCreated(virtualMachineId);
            var result = _virtualMachines[virtualMachineId].Value.GetSnapshotsCount();
            return result;
        }

        /// <summary>
        /// Refreshes the session's last-use time only, without touching the host, so a client can
        /// keep an idle session from being removed by the timer.
        /// </summary>
        public void PingVirtualMachine(Guid virtualMachineId)
        {
            CheckIfVirtualMachineCreated(virtualMachineId);
            _virtualMachines[virtualMachineId].SetUsing();
        }

        public void RemoveVirtualMachinesWithExpiredPing(TimeSpan pingTimeout)
        {
            // The candidates are collected with ToList before any removal so that the registry is
            // not changed while it is being enumerated. For example, with a five-minute timeout, a
            // session last used six minutes ago is removed and one used four minutes ago stays.
            // Last-use times are in UTC, matching DateTime.UtcNow here.
            var vmsToRemove = _virtualMachines.Where(x => DateTime.UtcNow - x.Value.UsingValue > pingTimeout).ToList();
            foreach (var vm in vmsToRemove)
            {
                RemoveVirtualMachine(vm.Key);
                _logger.Info("Virtual machine at '{0}' (id: {1}) was removed by timer", vm.Value.Value.VirtualMachineLocation, vm.Key);
            }
        }

        public void RearrangeBootOrder(Guid virtualMachineId)
        {
            // No registration check runs here first, so an unknown id surfaces as
            // KeyNotFoundException from the dictionary indexer rather than the
            // InvalidOperationException the other calls throw.
            _virtualMachines[virtualMachineId].Value.RearrangeBootOrder();
        }

        public ConfigurationSetupStatus GetConfigurationSetupStatus(Guid virtualMachineId)
        {
            CheckIfVirtualMachineCreated(virtualMachineId);
            var result = _virtualMachines[virtualMachineId].Value.ConfigurationSetupStatus;
            return result;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "RemoveVirtualMachine", Justification = "This is method name")]
        private void Dispose(bool disposing)
        {
            // Only the explicit Dispose path releases anything; the managed machine objects are
            // not touched when disposing is false.
            if (disposing)
            {
                if (!_disposed)
                {
                    // Sessions still open at this point are reported, then disposed anyway in the
                    // loop below.
                    if (HasPendingVirtualMachines())
                    {
                        _logger.Warn("There are '{0}' pending virtual machines and the manager is being disposed. This could indicate that we have a bug here since we expect that every virtual machine would be properly removed by calling RemoveVirtualMachine before dispose", _virtualMachines.Count);
                        _logger.Warn("The following VMs are still pending: '{0}'", string.Join(",", _virtualMachines.Keys));
                    }

                    // Enumeration reads Value, which refreshes each timestamp, but every entry is
                    // cleared right after, so that has no lasting effect.
                    foreach (var virtualMachine in _virtualMachines)
                    {
                        virtualMachine.Value.Value.Dispose();
                    }

                    _virtualMachines.Clear();
                    _disposed = true;
                }
            }
        }

        private HyperVVirtualMachineResponse GetOrCreateVirtualMachineAndAttachInternal(
            HyperVVirtualMachineRequest hyperVVirtualMachineRequest,
            string hyperVServer,
            string userName,
            string password,
            uint port,
            CancellationToken cancellationToken)
        {
            // Matches an existing session by exact, case-sensitive location string through Peek;
            // the public wrapper has already trimmed trailing separators so equivalent paths
            // compare equal.
            var virtualMachineSearchResult = _virtualMachines.FirstOrDefault(vm => vm.Value.Peek.VirtualMachineLocation == hyperVVirtualMachineRequest.Location);

            Guid virtualMachineId;
            IHyperVWmiVirtualMachine virtualMachine;

            if (virtualMachineSearchResult.Key == default(Guid))
            {
                virtualMachineId = Guid.NewGuid();
                // A new session's machine object is built for the requested location, unlike the
                // attach-by-serial path, which passes an empty location.
                virtualMachine = _hyperVWmiVirtualMachineFactory.Create(
                    hyperVServer,
                    userName,
                    password,
                    hyperVVirtualMachineRequest.Location,
                    port,
                    hyperVVirtualMachineRequest.ExtendedParameters,
                    null,
                    cancellationToken);
            }
            else
            {
                virtualMachineId = virtualMachineSearchResult.Key;
                virtualMachine = virtualMachineSearchResult.Value.Value;
            }

            if (!_virtualMachines.Keys.Contains(virtualMachineId))
            {
                // The session is registered before initialization, so the catch below can find and
                // dispose it by id if initialization throws.
                _virtualMachines.Add(virtualMachineId, new TimeUsingValue<IHyperVWmiVirtualMachine>(virtualMachine));
            }

            // The configuration overload is used only when a configuration with at least one
            // configuration file is supplied. Otherwise the machine is initialized from name,
            // description and location alone. The returned flag tells whether a new machine was
            // created. When initialization throws, the session registered above is removed and its
            // host connection disposed.
            bool newlyCreated;
            try
            {
                newlyCreated = hyperVVirtualMachineRequest.VirtualMachineConfiguration != null && !hyperVVirtualMachineRequest.VirtualMachineConfiguration.ConfigurationFiles.IsNullOrEmpty() ?
                    virtualMachine.InitializeAndAttach(
                        hyperVVirtualMachineRequest.Name,
                        hyperVVirtualMachineRequest.Description,
                        hyperVVirtualMachineRequest.Location,
                        hyperVVirtualMachineRequest.VirtualMachineConfiguration) :
                    virtualMachine.InitializeAndAttach(
                        hyperVVirtualMachineRequest.Name,
                        hyperVVirtualMachineRequest.Description,
                        hyperVVirtualMachineRequest.Location);
            }
            catch
            {
                RemoveVirtualMachine(virtualMachineId);
                throw;
            }

            var logMessage = newlyCreated ? "Created and added VM name '{0}' session id '{1}'" : "Attached to existent VM name '{0}' session id '{1}'";
            _logger.Debug(logMessage, hyperVVirtualMachineRequest.Name, virtualMachineId);

            return new HyperVVirtualMachineResponse()
            {
                SessionId = virtualMachineId,
                NewlyCreated = newlyCreated
            };
        }

        /// <summary>
        /// The machine object is disposed before its entry is removed, so a failing Dispose leaves
        /// the entry in place and the session can still be found.
        /// </summary>
        private void RemoveVirtualMachineInternal(Guid virtualMachineId)
        {
            TimeUsingValue<IHyperVWmiVirtualMachine> virtualMachine;
            if (_virtualMachines.TryGetValue(virtualMachineId, out virtualMachine))
            {
                virtualMachine.Value.Dispose();
                _virtualMachines.Remove(virtualMachineId);
            }
        }

        /// <summary>
        /// Gatekeeper for the per-session operations: throws InvalidOperationException naming the
        /// id when it is not registered, for example after the session expired or was removed.
        /// </summary>
        private void CheckIfVirtualMachineCreated(Guid virtualMachineId)
        {
            if (!_virtualMachines.ContainsKey(virtualMachineId))
            {
                throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.VirtualMachineHasNotBeenFound, virtualMachineId));
            }
        }

        /// <summary>
        /// Wraps a value with the UTC time it was last used, which the expiry scan compares against
        /// the timeout.
        /// </summary>
        private class TimeUsingValue<TValue>
        {
            private readonly TValue _value;

            public TimeUsingValue(TValue value)
            {
                // The timestamp starts at creation, so a new session gets a full timeout before it
                // can expire.
                UsingValue = DateTime.UtcNow;
                _value = value;
            }

            public TValue Value
            {
                get
                {
                    // Reading Value counts as use and pushes back expiry, so every call that
                    // reaches the machine through this property keeps the session alive. The
                    // lookups scan the sessions through Peek, which does not.
                    UsingValue = DateTime.UtcNow;
                    return _value;
                }
            }

            /// <summary>
            /// The value, without counting as use.
            /// </summary>
            public TValue Peek
            {
                get
                {
                    return _value;
                }
            }

            public DateTime UsingValue
            {
                get;
                private set;
            }

            /// <summary>
            /// Refreshes the last-use time without reading the value.
            /// </summary>
            public void SetUsing()
            {
                UsingValue = DateTime.UtcNow;
            }
        }
    }
}
