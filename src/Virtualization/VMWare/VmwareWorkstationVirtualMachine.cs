namespace Replay.Common.Implementation.Virtualization.VMWare
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    using Replay.Common.Contracts.Export;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Metadata.System;
    using Replay.Common.Contracts.Virtualization;
    using Replay.Common.Contracts.Virtualization.ESXi;
    using Replay.Common.Contracts.Virtualization.VddkApi;
    using Replay.Common.Contracts.Win32Api;
    using Replay.Common.Implementation.Virtualization.VddkApi;
    using Replay.Common.Implementation.Virtualization.Vmdk;
    using Replay.Common.VddkApi.Contracts;
    using Replay.Common.VddkApi.Contracts.NativeTypes;
    using Replay.Common.VddkApi.Implementation;
    using Replay.Logging;

    using ConnectParameters = Replay.Common.VddkApi.Contracts.NativeTypes.ConnectParameters;

    /// <summary>
    /// A VMware Workstation machine in a folder of this machine (the location's FullTargetPath):
    /// "&lt;Name&gt;.vmx" holds its name, memory, processors, firmware, network adapters and its
    /// disks on their controllers, and each disk is a local VMDK "&lt;disk name&gt;.vmdk" beside it,
    /// reached through the disk library over a connection with no server. A snapshot is a child disk
    /// of each disk; clearing it deletes the children, so the disks hold again what they held when
    /// it was taken.
    /// </summary>
    public sealed class VmwareWorkstationVirtualMachine : IVddkApiVirtualMachine
    {
        private const string SettingsTemplate =
            ".encoding = \"UTF-8\"\r\nconfig.version = \"8\"\r\nvirtualHW.version = \"10\"\r\n" +
            "memsize = \"{0}\"\r\nnumvcpus = \"{1}\"\r\ncpuid.coresPerSocket = \"{2}\"\r\nfirmware = \"{3}\"\r\n";

        private const string EthernetTemplate =
            "ethernet{0}.present = \"TRUE\"\r\nethernet{0}.connectionType = \"nat\"\r\nethernet{0}.virtualDev = \"e1000\"\r\n" +
            "ethernet{0}.addressType = \"generated\"\r\n";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IVmdkVirtualDiskFactory _virtualDiskFactory;
        private readonly IVmwareWorkstationVirtualMachineLocation _location;
        private readonly VirtualMachineParameters _parameters;
        private readonly string _vmxPath;
        private readonly IVmwareControllerInformationHelper _scsi;
        private readonly IVmwareControllerInformationHelper _sata = new VmwareSataControllerInformationHelper();
        private readonly IVmwareControllerInformationHelper _nvme = new VmwareNVMeControllerInformationHelper();
        private readonly IVmwareControllerInformationHelper _ide = new VmwareIdeControllerInformationHelper();
        private readonly object _lock = new object();

        // The disks by name with the kind of controller each is on, in the order they get its units.
        private List<KeyValuePair<string, IVmwareControllerInformationHelper>> _disks = new List<KeyValuePair<string, IVmwareControllerInformationHelper>>();
        private IVddkApi _vddkApi;
        private IVddkConnection _vddkConnection;
        private IVirtualMachineDisksHandle _currentDisksHandle;

        /// <summary>
        /// Writes the .vmx, keeping the disks of one already in the folder.
        /// </summary>
        public VmwareWorkstationVirtualMachine(
            IVmdkVirtualDiskFactory virtualDiskFactory,
            IVmwareWorkstationVirtualMachineLocation location,
            VirtualMachineParameters virtualMachineParameters,
            IWin32 win32,
            IVddkApiFactory vddkApiFactory,
            CancellationToken cancellationToken)
        {
            _virtualDiskFactory = virtualDiskFactory;
            _location = location;
            _parameters = virtualMachineParameters;
            _vmxPath = Path.Combine(location.FullTargetPath, location.Name + ".vmx");
            // As on ESXi, the machine's SCSI controllers are LSI SAS when its bus is SAS.
            _scsi = new VmwareScsiControllerInformationHelper(virtualMachineParameters.BusType == StorageBusType.SAS, null);

            Directory.CreateDirectory(location.FullTargetPath);
            if (File.Exists(_vmxPath))
            {
                string vmx = File.ReadAllText(_vmxPath);
                _disks = Controllers.SelectMany(controller => controller.DiskEntryRegex.Matches(vmx).Cast<Match>()
                        .Where(entry => entry.Groups[3].Value.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase))
                        .Select(entry => new { entry.Index, Name = Path.GetFileNameWithoutExtension(entry.Groups[3].Value), Controller = controller }))
                    .OrderBy(entry => entry.Index)
                    .Select(entry => new KeyValuePair<string, IVmwareControllerInformationHelper>(entry.Name, entry.Controller))
                    .ToList();
            }

            _logger.Debug("Writing virtual machine '{0}' with disks '{1}'", _vmxPath, string.Join("','", DiskNames));
            WriteVmx();

            _vddkApi = vddkApiFactory.Create(cancellationToken);
            ((VddkApiProxy)_vddkApi).ProxyProcessDescription = ((IVMProxyProcessDescriptor)location).ProxyProcessDescription;
        }

        public string Name => _location.Name;

        public IVirtualMachineLocation Location => _location;

        public IEnumerable<string> DiskNames => _disks.Select(disk => disk.Key).ToList();

        public ushort SectorsPerHead => _virtualDiskFactory.SectorsPerHead;

        public ushort HeadsPerCylinder => _virtualDiskFactory.HeadsPerCylinder;

        public bool SupportsHotDiskReplace => true;

        public bool SupportsReconnection => true;

        private IVmwareControllerInformationHelper[] Controllers => new[] { _scsi, _sata, _nvme, _ide };

        /// <summary>
        /// A folder of this machine has no connection to lose.
        /// </summary>
        public void VerifyConnect()
        {
        }

        public Tuple<ushort, ushort, ushort> TranslateSectorOffsetToChsTuple(ulong sectorOffset, string diskName)
        {
            return _virtualDiskFactory.TranslateSectorOffsetToChsTuple(sectorOffset);
        }

        public IVirtualMachineDisksHandle OpenDisks()
        {
            lock (_lock)
            {
                // The handle owns the disks; disposing it makes way for the next one.
                _currentDisksHandle = new VddkVirtualMachineDisksHandle(
                    _vddkApi,
                    OpenAllDisks().Select(disk => new Tuple<string, IVirtualDisk>(disk.Item1, disk.Item2)),
                    handle =>
                    {
                        lock (_lock)
                        {
                            if (_currentDisksHandle == handle)
                            {
                                _currentDisksHandle = null;
                            }
                        }
                    });
                return _currentDisksHandle;
            }
        }

        public void AddNewDisk(string name, ulong capacityInSectors, ulong bytesPerSector, Func<object, int, bool> progressCallback,
            object progressCallbackData = null, StorageBusType busType = StorageBusType.Scsi)
        {
            lock (_lock)
            {
                EnsureDiskHandleNotOpen();
                if (_disks.Any(disk => disk.Key == name))
                {
                    throw new ArgumentException(VirtualizationLocalization.TheSpecifiedDiskAddedToVm, "name");
                }

                var controller = ControllerFor(busType);
                if (_disks.Count(disk => disk.Value == controller) == Units(controller).Count * controller.MaxControllersCount)
                {
                    throw new InvalidOperationException(VirtualizationLocalization.DisksLimitHasBeenReachedOnControllerVirtualMachine);
                }

                _logger.Debug("Adding disk '{0}' to virtual machine '{1}'", name, _vmxPath);
                ReconnectIfNecessary();
                _virtualDiskFactory.CreateNew(_vddkConnection, HardwareVersion.VirtualHardwareVersion10, DiskPath(name),
                    capacityInSectors * bytesPerSector / _virtualDiskFactory.SectorSize, false, progressCallback, progressCallbackData).Dispose();
                _disks.Add(new KeyValuePair<string, IVmwareControllerInformationHelper>(name, controller));
                WriteVmx();
            }
        }

        /// <summary>
        /// Deletes the disk's files (a missing one is only dropped from the .vmx); an unknown name
        /// deletes nothing.
        /// </summary>
        public void DeleteDisk(string name, CancellationToken cancellationToken = default(CancellationToken))
        {
            lock (_lock)
            {
                EnsureDiskHandleNotOpen();
                int index = _disks.FindIndex(disk => disk.Key == name);
                if (index < 0)
                {
                    return;
                }

                _logger.Debug("Deleting disk '{0}' from virtual machine '{1}'", name, _vmxPath);
                if (VerifyDiskIntegrity(name))
                {
                    _virtualDiskFactory.OpenExisting(_vddkConnection, DiskPath(name), null).Delete(VirtualDiskTarget.Base);
                }

                _disks.RemoveAt(index);
                WriteVmx();
            }
        }

        /// <summary>
        /// Whether the disk's file is there.
        /// </summary>
        public bool VerifyDiskIntegrity(string diskName)
        {
            ReconnectIfNecessary();
            return _vddkApi.DiskExists(_vddkConnection, DiskPath(diskName));
        }

        /// <summary>
        /// Any disks fit: the free space of the folder is not checked.
        /// </summary>
        public void VerifyVirtualDisksExportInfo(IEnumerable<IVirtualDiskExportInfo> disksToExport)
        {
        }

        /// <summary>
        /// The boot disks take the first units of their kind of controller, the other disks keep
        /// their order after them.
        /// </summary>
        public void ReorderDisks(DiskOrderingInfo orderingInfo)
        {
            lock (_lock)
            {
                EnsureDiskHandleNotOpen();
                _disks = _disks.OrderByDescending(disk => orderingInfo.BootDiskNumbers.Contains(DiskNumber(disk.Key))).ToList();
                WriteVmx();
            }
        }

        /// <summary>
        /// Opens the disks of the open handle again (after the library connection was made anew),
        /// each keeping its id; the new disks by disk number, none when no handle is open.
        /// </summary>
        public IDictionary<uint, IVirtualDisk> HotDisksReplace()
        {
            var result = new Dictionary<uint, IVirtualDisk>();
            var disksHandle = _currentDisksHandle;
            if (disksHandle == null)
            {
                return result;
            }

            ReconnectIfNecessary();
            foreach (string name in DiskNames)
            {
                // The old disk is closed first: an open disk is locked.
                var oldDisk = disksHandle.GetDisk(name);
                oldDisk.Dispose();
                var newDisk = _virtualDiskFactory.OpenExisting(_vddkConnection, DiskPath(name), null);
                newDisk.Id = oldDisk.Id;
                disksHandle.ReplaceDisk(name, newDisk);
                result.Add(DiskNumber(name), newDisk);
            }

            return result;
        }

        public void TakeSnapshot()
        {
            lock (_lock)
            {
                ForEachDisk(disk => disk.TakeSnapshot(null, null));
            }
        }

        public void ClearSnapshot(CancellationToken cancellationToken = default(CancellationToken))
        {
            lock (_lock)
            {
                ForEachDisk(disk =>
                {
                    if (disk.HasSnapshot)
                    {
                        disk.Delete(VirtualDiskTarget.Snapshot);
                    }
                });
            }
        }

        /// <summary>
        /// Deletes the disks and the .vmx, then the folder when nothing else is left in it.
        /// </summary>
        public void Remove()
        {
            foreach (string name in DiskNames)
            {
                DeleteDisk(name, CancellationToken.None);
            }

            File.Delete(_vmxPath);
            if (!Directory.EnumerateFileSystemEntries(_location.FullTargetPath).Any())
            {
                Directory.Delete(_location.FullTargetPath);
            }
        }

        public void StopVddkApiProxyProcess()
        {
            _vddkConnection?.Dispose();
            _vddkApi.Exit();
        }

        public void ResetConnection()
        {
            ReconnectIfNecessary();
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _currentDisksHandle?.Dispose();
            }

            _vddkConnection?.Dispose();
            _vddkApi?.Dispose();
            _vddkApi = null;
        }

        private static uint DiskNumber(string diskName)
        {
            // The builder names the disks "disk<number>".
            return uint.Parse(diskName.Substring(4), CultureInfo.InvariantCulture);
        }

        private string DiskPath(string diskName)
        {
            return Path.Combine(_location.FullTargetPath, diskName + ".vmdk");
        }

        private IVmwareControllerInformationHelper ControllerFor(StorageBusType busType)
        {
            switch (busType)
            {
                case StorageBusType.Ide:
                case StorageBusType.Atapi:
                    return _ide;
                case StorageBusType.Sata:
                    return _sata;
                case StorageBusType.NVMe:
                    return _nvme;
                default:
                    return _scsi;
            }
        }

        /// <summary>
        /// The units a controller of the kind gives disks; unit 7 of a SCSI controller is its own.
        /// </summary>
        private List<int> Units(IVmwareControllerInformationHelper controller)
        {
            return Enumerable.Range(0, controller.MaxTargetsPerControllerCount).Where(unit => controller != _scsi || unit != 7).ToList();
        }

        /// <summary>
        /// Writes the name, memory (in whole 4 MB, as VMware takes it), processors, firmware (UEFI is
        /// "efi", every other type "bios"), the network adapters and the disks, each kind of controller
        /// handing out its units in the disks' order; other entries of an existing .vmx stay.
        /// </summary>
        private void WriteVmx()
        {
            var entries = new StringBuilder(string.Format(CultureInfo.InvariantCulture, SettingsTemplate,
                (_parameters.RamMegabytes + 3) / 4 * 4, _parameters.ProcessorCount * _parameters.CoresPerProcessor, _parameters.CoresPerProcessor,
                _parameters.SystemBiosType == BiosType.UEFI ? "efi" : "bios"));
            for (int index = 0; index < _parameters.EthernetAdapterCount; index++)
            {
                entries.AppendFormat(CultureInfo.InvariantCulture, EthernetTemplate, index);
            }

            foreach (var controller in Controllers)
            {
                var units = Units(controller);
                var disks = _disks.Where(disk => disk.Value == controller).Select(disk => disk.Key).ToList();
                controller.CurrentControllersCount = (disks.Count + units.Count - 1) / units.Count;
                for (int index = 0; index < controller.CurrentControllersCount; index++)
                {
                    entries.AppendFormat(CultureInfo.InvariantCulture, controller.DiskControllerTemplate, index, controller.ControllerVirtualDevice);
                }

                for (int index = 0; index < disks.Count; index++)
                {
                    entries.AppendFormat(CultureInfo.InvariantCulture, controller.DiskTemplate, index / units.Count, units[index % units.Count], disks[index] + ".vmdk");
                }
            }

            var vmx = new VmxFile(File.Exists(_vmxPath) ? File.ReadAllBytes(_vmxPath) : null);
            vmx.RemoveAllDisks();
            vmx.SetEntries(entries.ToString());
            vmx.ChangeVmName(Name);
            File.WriteAllBytes(_vmxPath, vmx.GetContentBytes());
        }

        private void EnsureDiskHandleNotOpen()
        {
            if (_currentDisksHandle != null)
            {
                throw new InvalidOperationException(VirtualizationLocalization.TheDisksAreAlreadyOpen);
            }
        }

        private List<Tuple<string, IVmdkVirtualDisk>> OpenAllDisks()
        {
            EnsureDiskHandleNotOpen();
            ReconnectIfNecessary();
            var disks = new List<Tuple<string, IVmdkVirtualDisk>>();
            try
            {
                foreach (string name in DiskNames)
                {
                    // A snapshot disk beside the disk is opened with it, and written to.
                    disks.Add(Tuple.Create(name, _virtualDiskFactory.OpenExisting(_vddkConnection, DiskPath(name), null)));
                }

                return disks;
            }
            catch
            {
                disks.ForEach(disk => disk.Item2.Dispose());
                throw;
            }
        }

        private void ForEachDisk(Action<IVmdkVirtualDisk> action)
        {
            var disks = OpenAllDisks();
            try
            {
                disks.ForEach(disk => action(disk.Item2));
            }
            finally
            {
                disks.ForEach(disk => disk.Item2.Dispose());
            }
        }

        private void ReconnectIfNecessary()
        {
            if (_vddkConnection != null && _vddkApi.HandleExists(((VddkConnection)_vddkConnection).RawHandle))
            {
                return;
            }

            _vddkConnection?.Dispose();
            // No server: the paths are files of this machine.
            _vddkConnection = _vddkApi.Connect(new ConnectParameters());
        }
    }
}
