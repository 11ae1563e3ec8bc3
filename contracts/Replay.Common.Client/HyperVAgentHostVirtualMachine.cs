// One agent session's hold on a machine of the Hyper-V host stand-in (see HyperVAgentHost), in
// the place of the agent's WMI machine: found by its folder or made anew, or found by its BIOS
// serial number, then changed as Hyper-V would change it. Failures carry Hyper-V's messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DiscUtils.Streams;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Implementation.Virtualization;
using Replay.Common.Implementation.Virtualization.HyperV;
using Replay.Common.Implementation.WmiApi;
using Replay.Localization.Base.Contracts;

namespace Replay.Common.Client
{
    /// <summary>
    /// One agent session's hold on a machine of HyperVAgentHost. InitializeAndAttach finds the
    /// host's machine by its folder or adds a new one, and Attach finds it by BIOS serial number.
    /// Every other member reaches the machine through Machine, which throws until one of those
    /// succeeds. Changes go straight onto the shared HyperVAgentHostMachine, so other sessions
    /// holding the same machine see them, and list changes lock that machine object. Dispose only
    /// drops the hold, while Delete also takes the machine off the host and removes its folder.
    /// </summary>
    internal class HyperVAgentHostVirtualMachine : IHyperVWmiVirtualMachine
    {
        /// <summary>
        /// Where Hyper-V keeps the integration services image on the host.
        /// </summary>
        private const string IntegrationServicesSetupDiskPath = @"C:\Windows\System32\vmguest.iso";

        private readonly HyperVAgentHost _host;
        private readonly HyperVExtendedParameters _extendedParameters;
        /// <summary>
        /// Null until InitializeAndAttach or Attach finds a machine, and again after Delete or
        /// Dispose. The two location and serial properties read it directly, so they give null
        /// where Machine would throw.
        /// </summary>
        private HyperVAgentHostMachine _machine;

        public HyperVAgentHostVirtualMachine(HyperVAgentHost host, HyperVExtendedParameters extendedParameters)
        {
            _host = host;
            // A null argument becomes default parameters, so GetDiskPathFromName can read UseVhdx
            // without a check.
            _extendedParameters = extendedParameters ?? new HyperVExtendedParameters();
        }

        public string VirtualMachineBiosSerialNumber => _machine?.BiosSerialNumber;

        public string VirtualMachineLocation => _machine?.Location;

        public ConfigurationSetupStatus ConfigurationSetupStatus { get; private set; } = new ConfigurationSetupStatus();

        private HyperVAgentHostMachine Machine
        {
            get
            {
                if (_machine == null)
                {
                    throw new InvalidOperationException(VirtualizationLocalization.ConnectToVMHasntEstab);
                }

                return _machine;
            }
        }

        public string GetDiskPathFromName(string name)
        {
            // Example on Windows: location "C:\VMs\web", name "disk0" and UseVhdx false give
            // "C:\VMs\web\disk0.vhd". When no machine is attached the location is null and
            // Path.Combine throws ArgumentNullException.
            return Path.Combine(VirtualMachineLocation, name + (_extendedParameters.UseVhdx ? ".vhdx" : ".vhd"));
        }

        public bool InitializeAndAttach(string name, string description, string location)
        {
            return InitializeAndAttach(name, description, location, null);
        }

        /// <summary>
        /// The machine in the folder, renamed, or a new one there; configuration files given make
        /// the new machine as they are (nothing is read from them).
        /// </summary>
        public bool InitializeAndAttach(string name, string description, string location, HyperVVirtualMachineConfiguration configuration)
        {
            // The status is replaced on every call. ConfigurationProvided is true only when the
            // configuration has at least one file.
            ConfigurationSetupStatus = new ConfigurationSetupStatus { ConfigurationProvided = configuration != null && configuration.ConfigurationFiles.Any() };
            // Uses ordinal, case-sensitive string equality, so "C:\VMs\web" and "c:\vms\web" would
            // be two different machines.
            _machine = _host.Find(machine => machine.Location == location);
            if (_machine != null)
            {
                _machine.Name = name;
                // False means an existing machine was taken over: only its name changes, and the
                // description given is ignored.
                return false;
            }

            // Creates the folder on this machine so that the machine's disk files can go there and
            // Delete has a folder to remove.
            Directory.CreateDirectory(_host.GetLocalPath(location));
            // The serial is a new GUID in upper-case "D" form; Attach compares serials ignoring
            // case, so a lower-case copy still matches.
            _machine = new HyperVAgentHostMachine { Name = name, Description = description, Location = location, BiosSerialNumber = Guid.NewGuid().ToString("D").ToUpperInvariant() };
            _host.Add(_machine);
            return true;
        }

        public void Attach(string biosSerialNumber)
        {
            _machine = _host.Find(machine => string.Equals(machine.BiosSerialNumber, biosSerialNumber, StringComparison.OrdinalIgnoreCase));
            if (_machine == null)
            {
                throw new InvalidOperationException(VirtualizationLocalization.VMNotFoundByBiosSN);
            }
        }

        /// <summary>
        /// The machine goes, and its folder with every file in it; a machine not attached stays.
        /// </summary>
        public void Delete(bool canBeCancelled = true)
        {
            if (_machine == null)
            {
                return;
            }

            // Other sessions attached to this machine keep their reference to it, even though it
            // is no longer listed on the host.
            _host.Remove(_machine);
            string folder = _host.GetLocalPath(_machine.Location);
            if (Directory.Exists(folder))
            {
                // Recursive, so any disk files kept in the machine's folder go with it.
                Directory.Delete(folder, true);
            }

            _machine = null;
        }

        public void RenameVirtualMachine(string newVirtualMachineName)
        {
            Machine.Name = newVirtualMachineName;
        }

        public IEnumerable<string> GetAvailableVirtualNetworks()
        {
            return _host.VirtualNetworks.ToList();
        }

        public string GetVirtualMachineName()
        {
            return Machine.Name;
        }

        public void SetRamMegabytes(ulong ramValue)
        {
            Machine.RamMegabytes = ramValue;
        }

        public void SetProcessorCount(ushort processorCount)
        {
            Machine.ProcessorCount = processorCount;
        }

        public void SetAssetTag(string assetTag)
        {
            Machine.AssetTag = assetTag;
        }

        /// <summary>
        /// The host's processor count, whatever the guest's system.
        /// </summary>
        public int GetMaximumProcessorCount(OperatingSystemFamily operatingSystemFamily)
        {
            return _host.ProcessorCount;
        }

        public void AddNetworkAdapter(string networkAdapterName)
        {
            // Sessions attached to one machine share this object, so locking it keeps concurrent
            // adds to the list from interfering.
            lock (Machine)
            {
                Machine.NetworkAdapters.Add(networkAdapterName);
            }
        }

        public void AddDvdDrive()
        {
            if (Machine.HasDvdDrive)
            {
                // Only this call refuses a second drive; AddIsoImage sets the flag without
                // checking it.
                throw new InvalidOperationException(VirtualizationLocalization.CannotAddDvdDriveAlreadyExists);
            }

            Machine.HasDvdDrive = true;
        }

        /// <summary>
        /// The image goes into the machine's DVD drive, added when there is none.
        /// </summary>
        public void AddIsoImage(string isoPath)
        {
            // Checked before anything changes, so a missing image leaves the drive and the current
            // image as they were.
            CheckFileExists(isoPath);
            Machine.HasDvdDrive = true;
            Machine.IsoPath = isoPath;
        }

        public void InsertIntegrationServices()
        {
            // Needs the file C/Windows/System32/vmguest.iso under the host's folder, or
            // CheckFileExists throws.
            AddIsoImage(IntegrationServicesSetupDiskPath);
        }

        public IEnumerable<string> GetVirtualDisks(bool canBeCancelled = true)
        {
            lock (Machine)
            {
                // Returns a copy, so callers can enumerate it outside the lock while other
                // sessions attach or detach disks.
                return Machine.Disks.Select(disk => disk.Path).ToList();
            }
        }

        /// <summary>
        /// Each attached disk with the differencing files between it and its base, read from the
        /// files' headers.
        /// </summary>
        public VirtualDiskWithSnapshotsCollection GetVirtualDisksWithSnapshots()
        {
            var result = new VirtualDiskWithSnapshotsCollection();
            foreach (string path in GetVirtualDisks())
            {
                var disk = new VirtualDiskWithSnapshots { FullName = path };
                string parent;
                // Example: an attached "b.vhd" whose parent is "a.vhd", whose own parent is
                // "base.vhd", gives FullName "base.vhd" with Snapshots ["b.vhd", "a.vhd"], listed
                // from the attached file toward the base.
                while ((parent = GetParentPath(disk.FullName)) != null)
                {
                    disk.Snapshots.Add(disk.FullName);
                    disk.FullName = parent;
                }

                result.Add(disk);
            }

            return result;
        }

        public void AttachVirtualDisk(string diskPath, VirtualMachineStorageController storageController)
        {
            CheckFileExists(diskPath);
            lock (Machine)
            {
                // The file check above runs outside the lock. The duplicate check ignores case and
                // names the path and this machine in the error.
                if (Machine.Disks.Any(disk => string.Equals(disk.Path, diskPath, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.DiskIsAlreadyAttachedTo, diskPath, Machine.Name, Machine.Location));
                }

                Machine.Disks.Add(new StorageControllerDisk { ControllerType = storageController, Path = diskPath });
            }
        }

        public void DetachVirtualDisk(string diskPath, bool canBeCancelled = true)
        {
            lock (Machine)
            {
                // The path matches ignoring case, as in AttachVirtualDisk, so the caller's casing
                // need not equal the stored one.
                var attached = Machine.Disks.FirstOrDefault(disk => string.Equals(disk.Path, diskPath, StringComparison.OrdinalIgnoreCase));
                if (attached == null)
                {
                    throw new InvalidOperationException(VirtualizationLocalization.VirtualHardDiskDoesnExist);
                }

                Machine.Disks.Remove(attached);
            }
        }

        public int GetSnapshotsCount()
        {
            // Only the host's owner sets this count; nothing in this class changes it.
            return Machine.Checkpoints;
        }

        /// <summary>
        /// Hard disk, DVD, network, floppy.
        /// </summary>
        public void RearrangeBootOrder()
        {
            lock (Machine)
            {
                // Cleared and refilled in a fixed order, whatever order the machine had before.
                Machine.BootOrder.Clear();
                Machine.BootOrder.Add(WmiDefinitions.BootDevice.HardDisk);
                Machine.BootOrder.Add(WmiDefinitions.BootDevice.CdRom);
                Machine.BootOrder.Add(WmiDefinitions.BootDevice.NetworkAdapter);
                Machine.BootOrder.Add(WmiDefinitions.BootDevice.Floppy);
            }
        }

        public void Dispose()
        {
            // The machine stays on the host with all its settings, so a later Attach by serial or
            // InitializeAndAttach by folder finds it again.
            _machine = null;
        }

        private void CheckFileExists(string hostPath)
        {
            // The host path is mapped through GetLocalPath, so "C:\x.iso" is checked as C/x.iso
            // under the host's folder.
            if (!File.Exists(_host.GetLocalPath(hostPath)))
            {
                throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.FileDoesNotExist, hostPath));
            }
        }

        /// <summary>
        /// The host path of a differencing disk's parent, beside it; null for a disk with none.
        /// </summary>
        private string GetParentPath(string hostPath)
        {
            // FileShare.ReadWrite allows the header to be read while another stream holds the file
            // open for writing. Ownership.Dispose closes the FileStream together with the image.
            using (var file = new DiscUtils.Vhd.DiskImageFile(new FileStream(_host.GetLocalPath(hostPath), FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Ownership.Dispose))
            {
                // The parent is looked up beside the child: "C:\VMs\web\b.vhd" with parent name
                // "a.vhd" gives "C:\VMs\web\a.vhd" on Windows.
                return file.NeedsParent ? Path.Combine(Path.GetDirectoryName(hostPath), file.Information.DynamicParentUnicodeName) : null;
            }
        }
    }
}
