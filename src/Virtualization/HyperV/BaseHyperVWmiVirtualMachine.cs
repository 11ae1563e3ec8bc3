namespace Replay.Common.Implementation.Virtualization.HyperV
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Threading;
    using System.Threading.Tasks;

    using Replay.Common.Contracts.Metadata.System;
    using Replay.Common.Contracts.Virtualization;
    using Replay.Common.Contracts.Virtualization.HyperV;
    using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
    using Replay.Common.Implementation.WmiApi;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;

    /// <summary>
    /// Represents the base Hyper-V vm class got the version based on the Win8 native WMI calls
    /// </summary>
    public abstract class BaseHyperVWmiVirtualMachine : IHyperVWmiVirtualMachine
    {
        #region Static Fields

        /// <summary>
        /// A default integration setup disk path
        /// </summary>
        protected static readonly string IntegrationServicesSetupDiskPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "vmguest.iso");

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        #endregion

        #region Constants

        /// <summary>
        /// The exporting notes tag
        /// </summary>
        public const string ExportingNotesTag = "ExportInProgress";

        /// <summary>
        /// Max units on IDE controller
        /// </summary>
        protected const uint MaxUnitsOnIdeController = 2;

        /// <summary>
        /// Max units on SCSI controller
        /// </summary>
        protected const uint MaxUnitsOnScsiController = 256;
        #endregion

        #region Fields

        private readonly CancellationToken _cancellationToken;

        private bool _disposed;

        #endregion

        #region Constructors and Destructors

        /// <summary>Initializes a new instance of the <see cref="BaseHyperVWmiVirtualMachine" /> class.</summary>
        /// <param name="hyperVWmiConnection">The hyper v wmi connection.</param>
        /// <param name="hyperVHelper">The hyper V helper.</param>
        /// <param name="useVhdx">if set to <c>true</c> [use VHDX].</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        protected BaseHyperVWmiVirtualMachine(
            IHyperVWmiConnection hyperVWmiConnection,
            IHyperVHelper hyperVHelper,
            bool useVhdx,
            CancellationToken cancellationToken)
        {
            this.HyperVWmiConnection = hyperVWmiConnection;
            // Name and Location start empty rather than null, so the not-attached message and
            // GetDiskPathFromName always have a string to work with.
            this.Name = string.Empty;
            this.Location = string.Empty;
            this.HyperVHelper = hyperVHelper;
            this.UseVhdx = useVhdx;
            _cancellationToken = cancellationToken;
            // Must come after the token is stored on the line above, because CallWithCancellation
            // waits on this.CancellationToken.
            this.VirtualSystemManagementService = this.CallWithCancellation(this.ObtainVirtualSystemManagementService);
        }

        #endregion
        #region Public Properties

        /// <summary>
        ///     Gets the virtual machine bios serial number.
        /// </summary>
        public string VirtualMachineBiosSerialNumber
        {
            get
            {
                return this.BiosSerialNumber;
            }
        }

        /// <summary>
        /// Gets virtual machine location
        /// </summary>
        public string VirtualMachineLocation
        {
            get
            {
                return this.Location;
            }
        }

        /// <summary>
        /// Gets or sets ExportSetupStatus property
        /// </summary>
        public ConfigurationSetupStatus ConfigurationSetupStatus { get; private set; }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the BIOS serial number.
        /// </summary>
        protected string BiosSerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the hyper v wmi connection.
        /// </summary>
        protected IHyperVWmiConnection HyperVWmiConnection { get; set; }

        /// <summary>
        /// Gets or sets the virtual system management service.
        /// </summary>
        protected ManagementObject VirtualSystemManagementService { get; set; }

        /// <summary>
        /// Gets or sets the virtual machine.
        /// </summary>
        protected ManagementObject VirtualMachine { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether attached.
        /// </summary>
        protected bool Attached { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        protected string Name { get; set; }

        /// <summary>
        /// Gets or sets the location.
        /// </summary>
        protected string Location { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether use VHDX.
        /// </summary>
        protected bool UseVhdx { get; set; }

        /// <summary>
        /// Gets the generation.
        /// </summary>
        protected virtual int Generation
        {
            get
            {
                // The base class reports generation 1; derived classes override this.
                return 1;
            }
        }

        /// <summary>
        /// Gets the hyper v version.
        /// </summary>
        protected virtual HyperVVersion HyperVVersion
        {
            get
            {
                // Reads through the connection, which Dispose sets to null.
                return this.HyperVWmiConnection.Version;
            }
        }

        /// <summary>
        /// Gets the cancellation token.
        /// </summary>
        protected CancellationToken CancellationToken
        {
            get
            {
                return _cancellationToken;
            }
        }

        /// <summary>
        /// Gets the hyper v helper.
        /// </summary>
        protected IHyperVHelper HyperVHelper
        {
            get;
        }
        #endregion

        #region Public Methods and Operators

        /// <summary>Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.</summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Gets the disk path from name.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <returns>
        /// The disk path.
        /// </returns>
        public string GetDiskPathFromName(string name)
        {
            // No attach check here. For example, Location "D:\VMs\Srv", name "disk0" and UseVhdx
            // true give "D:\VMs\Srv\disk0.vhdx". With an empty Location, only "disk0.vhdx" is
            // returned.
            var diskPath = Path.Combine(
                this.VirtualMachineLocation, name + (this.UseVhdx ? ".vhdx" : ".vhd"));
            return diskPath;
        }

        /// <summary>
        /// Initializes and attaches the specified name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="description">The description.</param>
        /// <param name="location">The location.</param>
        /// <returns></returns>
        public bool InitializeAndAttach(string name, string description, string location)
        {
            var isNew = this.CallWithCancellation(() => this.InitializeAndAttachInternal(name, description, location));
            return isNew;
        }

        /// <summary>
        /// Initializes and attaches the specified name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="description">The description.</param>
        /// <param name="location">The location.</param>
        /// <param name="configuration">The configuration.</param>
        /// <returns></returns>
        public bool InitializeAndAttach(
            string name,
            string description,
            string location,
            HyperVVirtualMachineConfiguration configuration)
        {
            var isNew = this.CallWithCancellation(() => this.InitializeAndAttachInternal(name, description, location, configuration));
            return isNew;
        }

        /// <summary>
        /// Attaches the specified machine object.
        /// </summary>
        /// <param name="biosSerialNumber">The machine object.</param>
        public void Attach(string biosSerialNumber)
        {
            this.ExecuteWithCancellation(
                () =>
                {
                    this.VirtualMachine = this.HyperVHelper.FindExistingVirtualMachineByBiosSerialNumber(
                        this.HyperVWmiConnection, biosSerialNumber);

                    // A failed lookup has already set VirtualMachine to null, so an instance that
                    // was attached before now reads as unattached.
                    if (this.VirtualMachine == null)
                    {
                        throw new InvalidOperationException(
                            string.Format(
                                VirtualizationLocalization.Culture,
                                VirtualizationLocalization.VMNotFoundByBiosSN));
                    }

                    // Attached must be set before GetVirtualDisks below, because that method calls
                    // CheckIfAttached and would throw otherwise.
                    this.Attached = true;
                    this.BiosSerialNumber = biosSerialNumber;
                    this.Name = (string)this.VirtualMachine["ElementName"];

                    // Location is taken from the folder of the first disk. With no disks, Location
                    // keeps its previous value, which is empty on a fresh instance.
                    var firstDisk = GetVirtualDisks().FirstOrDefault();
                    if (!string.IsNullOrEmpty(firstDisk))
                    {
                        this.Location = Path.GetDirectoryName(firstDisk);
                    }
            });

            // Runs on the calling thread once the worker has finished, confirming that both the
            // flag and the machine object are set.
            this.CheckIfAttached();
        }

        /// <summary>
        /// Deletes this instance.
        /// </summary>
        /// <param name="canBeCancelled">if set to <c>true</c> [can be cancelled].</param>
        public void Delete(bool canBeCancelled = true)
        {
            // Deleting an unattached instance does nothing.
            if (!this.IsAttached())
            {
                return;
            }

            try
            {
                    this.ExecuteWithCancellation(
                        () =>
                        {
                            // The machine is removed through WMI first, then the folder at
                            // Location is deleted recursively, taking every file under it,
                            // including the disks.
                            this.DeleteInternal();
                            this.DisposeVm();
                            if (Directory.Exists(this.Location))
                            {
                                Directory.Delete(this.Location, true);
                            }
                        },
                        canBeCancelled);
            }
            finally
            {
                // Runs even if deletion fails or is cancelled, so the instance always ends up
                // detached.
                this.Attached = false;
                this.Name = string.Empty;
                this.Location = string.Empty;
            }
        }

        /// <summary>
        /// Renames the virtual machine.
        /// </summary>
        /// <param name="newVirtualMachineName">New name of the virtual machine.</param>
        public void RenameVirtualMachine(string newVirtualMachineName)
        {
            this.CheckIfAttached();

            this.ExecuteWithCancellation(() => this.RenameVirtualMachineInternal(newVirtualMachineName));

            // Name is updated only after the rename succeeds; a failed rename leaves the old
            // value.
            this.Name = newVirtualMachineName;
        }

        /// <summary>
        /// Gets the list of available network names.
        /// </summary>
        /// <returns>
        /// The list of available network names.
        /// </returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1024:UsePropertiesWhereAppropriate",
            Justification = "This is pretty expensive to be a property")]
        public IEnumerable<string> GetAvailableVirtualNetworks()
        {
            this.CheckIfAttached();

            var networks = this.CallWithCancellation(this.GetAvailableVirtualNetworksInternal);
            return networks;
        }

        /// <summary>
        /// Gets the name of the virtual machine.
        /// </summary>
        /// <returns>The VM name.</returns>
        public string GetVirtualMachineName()
        {
            this.CheckIfAttached();
            return this.Name;
        }

        /// <summary>
        /// Sets the ram megabytes.
        /// </summary>
        /// <param name="ramValue">The ram value.</param>
        public void SetRamMegabytes(ulong ramValue)
        {
            this.CheckIfAttached();

            this.ExecuteWithCancellation(() => this.SetRamMegabytesInternal(ramValue));
        }

        /// <summary>
        /// Sets the number of vCPUs assigned to this VM.
        /// </summary>
        /// <param name="processorCount">The processor count.</param>
        public void SetProcessorCount(ushort processorCount)
        {
            this.CheckIfAttached();

            this.ExecuteWithCancellation(() => this.SetProcessorCountInternal(processorCount));
        }

        /// <summary>
        /// Sets the asset tag of a virtual machine instance.
        /// </summary>
        /// <param name="assetTag">The asset tag.</param>
        public void SetAssetTag(string assetTag)
        {
            this.CheckIfAttached();

            this.ExecuteWithCancellation(() => this.SetAssetTagInternal(assetTag));
        }

        /// <summary>
        /// Gets the maximum processor count.
        /// </summary>
        /// <param name="operatingSystemFamily">The operating system family.</param>
        /// <returns>The maximum allowed processor count.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1650:ElementDocumentationMustBeSpelledCorrectly", Justification = "Links")]
        public int GetMaximumProcessorCount(OperatingSystemFamily operatingSystemFamily)
        {
            // Default for families not listed below: 4 on V1 hosts, 64 otherwise.
            var processorCount = this.HyperVVersion == HyperVVersion.V1 ? 4 : 64;

            // http://technet.microsoft.com/en-us/library/dn303411.aspx
            // http://technet.microsoft.com/en-us/library/hh831531.aspx
            switch (operatingSystemFamily)
            {
                case OperatingSystemFamily.MicrosoftWindows2008: // 2008, 2008 R2
                case OperatingSystemFamily.MicrosoftWindowsServer2012: // 2012, 2012 R2
                    processorCount = this.HyperVVersion == HyperVVersion.V1 ? 4 : 64;
                    break;
                case OperatingSystemFamily.MicrosoftWindowsServer2003: // 2003, 2003 R2
                    processorCount = this.HyperVVersion == HyperVVersion.V1 ? 4 : 64;
                    break;
                case OperatingSystemFamily.MicrosoftWindows2000:
                    processorCount = 4;
                    break;
                case OperatingSystemFamily.MicrosoftWindows98:
                case OperatingSystemFamily.MicrosoftWindowsNT:
                    processorCount = 2;
                    break;
                case OperatingSystemFamily.MicrosoftWindows95:
                    processorCount = 1;
                    break;
                case OperatingSystemFamily.MicrosoftWindowsXp:
                case OperatingSystemFamily.MicrosoftWindows7:
                    processorCount = this.HyperVVersion == HyperVVersion.V1 ? 4 : 32;
                    break;
                case OperatingSystemFamily.MicrosoftWindows95Plus:
                    processorCount = 4;
                    break;
                case OperatingSystemFamily.MicrosoftWindowsMe:
                case OperatingSystemFamily.MicrosoftWindows31:
                    processorCount = 2;
                    break;
            }

            // The result is capped by the host's physical cores. For example, Windows 7 on a
            // non-V1 host with 16 cores gives min(16, 32) = 16.
            return Math.Min(this.HyperVHelper.GetPhysicalCoresCount(), processorCount);
        }

        /// <summary>
        /// Adds the network adapter.
        /// </summary>
        /// <param name="networkAdapterName">Name of the network adapter.</param>
        public void AddNetworkAdapter(string networkAdapterName)
        {
            this.CheckIfAttached();

            this.ExecuteWithCancellation(() => this.AddNetworkAdapterInternal(networkAdapterName));
        }

        /// <summary>
        /// Adds the dvd drive in case if it does not exist
        /// </summary>
        public void AddDvdDrive()
        {
            this.CheckIfAttached();

            this.ExecuteWithCancellation(() => this.AddDvdDriveInternal());
        }

        /// <summary>
        /// Adds the iso image from the <paramref name="isoPath"/>.
        /// </summary>
        /// <param name="isoPath">The image path.</param>
        public void AddIsoImage(string isoPath)
        {
            // The file check comes before the attach check, so a missing file is reported even on
            // an unattached instance.
            if (File.Exists(isoPath))
            {
                this.CheckIfAttached();
                this.ExecuteWithCancellation(() => this.AddIsoImageInternal(isoPath));
            }
            else
            {
                throw
                    new InvalidOperationException(
                    SafeFormatter.Format(
                        VirtualizationLocalization.Culture, VirtualizationLocalization.FileDoesNotExist, isoPath));
            }
        }

        /// <summary>
        /// Inserts the vmGuest.iso media to a virtual DVD drive.vmguest.iso.
        /// </summary>
        public void InsertIntegrationServices()
        {
            if (File.Exists(IntegrationServicesSetupDiskPath))
            {
                // AddIsoImage checks the file and the attachment again and starts its own worker
                // task inside this one.
                this.ExecuteWithCancellation(() => this.AddIsoImage(IntegrationServicesSetupDiskPath));
            }
            else
            {
                throw
                    new InvalidOperationException(
                    SafeFormatter.Format(
                        VirtualizationLocalization.Culture, VirtualizationLocalization.FileDoesNotExist, IntegrationServicesSetupDiskPath));
            }
        }

        /// <summary>
        /// Gets the virtual disks paths.
        /// </summary>
        /// <returns>The list of virtual disk names.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1024:UsePropertiesWhereAppropriate",
            Justification = "This is pretty expensive to be a property")]
        public IEnumerable<string> GetVirtualDisks(bool canBeCancelled = true)
        {
            this.CheckIfAttached();

            var virtualDisks = this.CallWithCancellation(this.GetVirtualDisksInternal, canBeCancelled);
            return virtualDisks;
        }

        /// <summary>
        /// Gets the virtual disks names with snapshots.
        /// </summary>
        /// <returns>The list of virtual disk paths.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1024:UsePropertiesWhereAppropriate",
            Justification = "Too heavy for a property")]
        public VirtualDiskWithSnapshotsCollection GetVirtualDisksWithSnapshots()
        {
            this.CheckIfAttached();

            // Runs on the calling thread; the cancellation token does not apply.
            return this.GetVirtualDisksWithSnapshotsInternal();
        }

        /// <summary>
        /// Attaches the virtual disk.
        /// </summary>
        /// <param name="diskPath">
        /// The disk path.
        /// </param>
        /// <param name="storageController">
        /// The storage Controller.
        /// </param>
        public void AttachVirtualDisk(string diskPath, VirtualMachineStorageController storageController)
        {
            this.CheckIfAttached();

            this.ExecuteWithCancellation(() => this.AttachVirtualDiskInternal(diskPath, storageController));
        }

        /// <summary>
        /// Detaches the virtual disk.
        /// </summary>
        /// <param name="diskPath">The disk path.</param>
        public void DetachVirtualDisk(string diskPath, bool canBeCancelled = true)
        {
            this.CheckIfAttached();

            this.ExecuteWithCancellation(() => this.DetachVirtualDiskInternal(diskPath), canBeCancelled);
        }

        /// <summary>
        /// Gets the snapshots count.
        /// </summary>
        /// <returns>The number of snapshots.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1024:UsePropertiesWhereAppropriate",
            Justification = "This is pretty expensive to be a property")]
        public int GetSnapshotsCount()
        {
            this.CheckIfAttached();
            return this.CallWithCancellation(this.GetSnapshotsCountInternal);
        }

        /// <summary>
        /// Rearranges the hard drive and DVD drive attempting to boot from virtual floppy drive
        /// </summary>
        public void RearrangeBootOrder()
        {
            // No attach check runs here; the current VirtualMachine is passed as it is.
            this.RearrangeBootOrderInternal(this.VirtualMachine);
        }
        #endregion

        /// <summary>
        /// Renames the virtual machine if needed.
        /// </summary>
        /// <param name="name">The name.</param>
        protected void RenameVirtualMachineIfNeeded(string name)
        {
            // Compares against ElementName, the display name, and skips the WMI rename call when
            // it already matches. The comparison is ordinal and case-sensitive.
            if ((string)this.VirtualMachine["ElementName"] != name)
            {
                this.RenameVirtualMachineInternal(name);
            }
        }

        /// <summary>Creates the new.</summary>
        /// <param name="name">The name.</param>
        /// <param name="description">The description.</param>
        /// <param name="location">The location.</param>
        /// <returns>The virtual machine.</returns>
        protected abstract ManagementObject CreateNewAndAttachInternal(
            string name, string description, string location);

        /// <summary>
        /// Creates and attaches the new.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="description">The description.</param>
        /// <param name="location">The location.</param>
        /// <param name="configuration">The configuration.</param>
        /// <returns>The virtual machine.</returns>
        protected abstract ManagementObject CreateNewAndAttachInternal(
            string name,
            string description,
            string location,
            HyperVVirtualMachineConfiguration configuration);

        /// <summary>
        /// Validates the state of the virtual machine.
        /// </summary>
        /// <param name="name">The name.</param>
        protected abstract void ValidateVirtualMachineState(string name);

        /// <summary>
        /// Deletes the internal.
        /// </summary>
        protected abstract void DeleteInternal();

        /// <summary>
        /// Renames the virtual machine internal.
        /// </summary>
        /// <param name="newVirtualMachineName">New name of the virtual machine.</param>
        protected abstract void RenameVirtualMachineInternal(string newVirtualMachineName);

        /// <summary>
        /// Adds the network adapter internal.
        /// </summary>
        /// <param name="networkName">Name of the network.</param>
        protected abstract void AddNetworkAdapterInternal(string networkName);

        /// <summary>
        /// Gets the available virtual networks internal.
        /// </summary>
        /// <returns>The adapter names.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1024:UsePropertiesWhereAppropriate",
            Justification = "This is pretty expensive to be a property")]
        protected abstract IEnumerable<string> GetAvailableVirtualNetworksInternal();

        /// <summary>
        /// Sets the megabytes of allocated RAM internal.
        /// </summary>
        /// <param name="ramValue">The ram value.</param>
        protected abstract void SetRamMegabytesInternal(ulong ramValue);

        /// <summary>
        /// Sets the number of vCPUs per virtual machine internal.
        /// </summary>
        /// <param name="processorCount">The number of vCPUs.</param>
        protected abstract void SetProcessorCountInternal(ushort processorCount);

        /// <summary>
        /// Sets the asset tag of a virtual machine instance.
        /// </summary>
        /// <param name="assetTag">The asset tag.</param>
        protected abstract void SetAssetTagInternal(string assetTag);

        /// <summary>
        /// Reordering of boot options
        /// </summary>
        /// <param name="virtualMachine">The current VM</param>
        protected abstract void RearrangeBootOrderInternal(ManagementObject virtualMachine);

        /// <summary>
        /// Adds the DVD drive internal.
        /// </summary>
        protected abstract ManagementDevice AddDvdDriveInternal();

        /// <summary>
        /// Adds the ISO image internal.
        /// </summary>
        /// <param name="isoPath">The ISO path.</param>
        protected abstract void AddIsoImageInternal(string isoPath);

        /// <summary>
        /// Gets the virtual disks internal.
        /// </summary>
        /// <returns>The list of virtual disk paths.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1024:UsePropertiesWhereAppropriate",
            Justification = "This is pretty expensive to be a property")]
        protected abstract IEnumerable<string> GetVirtualDisksInternal();

        /// <summary>
        /// Gets the virtual disks with snapshots internal.
        /// </summary>
        /// <returns>A collection of virtual disks with snapshots.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1024:UsePropertiesWhereAppropriate",
            Justification = "Too heavy for a property")]
        protected abstract VirtualDiskWithSnapshotsCollection GetVirtualDisksWithSnapshotsInternal();

        /// <summary>
        /// Attaches the virtual disk internal.
        /// </summary>
        /// <param name="diskPath">
        /// The disk path.
        /// </param>
        /// <param name="storageController">
        /// The storage Controller.
        /// </param>
        protected abstract void AttachVirtualDiskInternal(string diskPath, VirtualMachineStorageController storageController);

        /// <summary>
        /// Detaches the virtual disk internal.
        /// </summary>
        /// <param name="diskPath">The disk path.</param>
        protected abstract void DetachVirtualDiskInternal(string diskPath);

        /// <summary>
        /// Gets the snapshots count internal.
        /// </summary>
        /// <returns>The number of snapshots.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1024:UsePropertiesWhereAppropriate",
            Justification = "This is pretty expensive to be a property")]
        protected abstract int GetSnapshotsCountInternal();

        /// <summary>
        /// Gets the disks that attached to the controller.
        /// </summary>
        /// <param name="controllerPath">The controller path.</param>
        /// <returns>The list of disks.</returns>
        protected IEnumerable<ManagementDevice> GetDisksAttachedToController(string controllerPath)
        {
            IEnumerable<ManagementDevice> devices = this.GetVirtualMachineDevices();

            // The match is by exact string, so controllerPath must use the same path form as the
            // Parent property.
            var diskDrives = devices.Where(device => device.Parent == controllerPath);
            return diskDrives;
        }

        /// <summary>
        /// Gets the virtual machine devices.
        /// </summary>
        /// <returns>The list of devices.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Naming",
            "CA2204:Literals should be spelled correctly",
            MessageId = "AddressOnParent",
            Justification = "It is name of property")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1024:UsePropertiesWhereAppropriate",
            Justification = "This is pretty expensive to be a property")]
        protected IEnumerable<ManagementDevice> GetVirtualMachineDevices()
        {
            // Each resource's values are copied into plain ManagementDevice objects, so the
            // returned list holds no live WMI objects.
            var devices = new List<ManagementDevice>();
            var settingData = this.GetVirtualMachineSettingData();
            WithDispose(
                () =>
                    {
                        // Returns Msvm_ResourceAllocationSettingData objects. 
                        using (var resources = settingData.GetRelated("Msvm_ResourceAllocationsettingData"))
                        {
                            foreach (ManagementObject resource in resources.Cast<ManagementObject>())
                            {
                                var connection = resource.GetSafeValueOrDefault<string[]>("Connection");
                                var device = new ManagementDevice
                                {
                                    Path = resource.Path.Path,
                                    ResourceType = resource.GetSafeValueOrDefault<ushort>("ResourceType"),
                                    ResourceSubtype = resource.GetSafeValueOrDefault<string>("ResourceSubType"),
                                    ElementName = resource.GetSafeValueOrDefault<string>("ElementName"),
                                    Address = resource.GetSafeValueOrDefault<string>("Address"),
                                    InstanceId = resource.GetSafeValueOrDefault<string>("InstanceID"),
                                    Parent = resource.GetSafeValueOrDefault<string>("Parent"),
                                    Connection = connection != null ? connection.FirstOrDefault() : string.Empty,
                                    AddressOnParent = resource.GetSafeValueOrDefault<string>("AddressOnParent"),
                                };

                                // The resource is disposed right after its copy is added.
                                WithDispose(() => devices.Add(device), resource);
                            }
                        }
                    },
                settingData);

            return devices;
        }

        /// <summary>
        /// Gets the state of the virtual machine.
        /// </summary>
        /// <returns>The VM state.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1024:UsePropertiesWhereAppropriate",
            Justification = "This is pretty expensive to be a property")]
        protected WmiDefinitions.VirtualMachineState GetVirtualMachineState()
        {
            // Stays 0 when the query returns no rows, and 0 is then cast to the enum. When several
            // rows match, the last one wins.
            ushort virtualMachineState = 0;
            // A fresh query is run because property values on the cached VirtualMachine object are
            // a snapshot from when it was retrieved.
            var query = string.Format(
                CultureInfo.InvariantCulture,
                "select * from Msvm_ComputerSystem where Name = '{0}'",
                (string)this.VirtualMachine["Name"]);
            this.HyperVWmiConnection.Wmi.ExecuteQuery(
                query, virtualMachine => virtualMachineState = (ushort)virtualMachine["EnabledState"], true);

            return (WmiDefinitions.VirtualMachineState)virtualMachineState;
        }

        /// <summary>
        /// Gets the virtual machine setting data.
        /// </summary>
        /// <returns>The setting data.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1024:UsePropertiesWhereAppropriate",
            Justification = "This is pretty expensive to be a property")]
        protected ManagementObject GetVirtualMachineSettingData()
        {
            using (var setting = this.VirtualMachine.GetRelated(
                "Msvm_VirtualSystemSettingData", // Class Name
                "Msvm_SettingsDefineState", // Association Class Name
                null, // Specifies the results to be returned from each endpoint.
                null, // Specifies the results to be returned from each endpoint.
                "SettingData", // Specifies the role of the source object in the association.
                "ManagedElement", // Specifies the role of both endpoints. 
                // The name of the role is the name of the property that refers to an endpoint.
                false, // Indicates whether to retrieve only the first instance of a query.
                null // Options to be used by the operation.
                ))
            {
                try
                {
                    // Exactly one settings object is expected. Otherwise every returned object is
                    // disposed before throwing, and the message includes the count.
                    if (setting.Count != 1)
                    {
                        foreach (var managementBaseObject in setting)
                        {
                            if (managementBaseObject != null)
                            {
                                managementBaseObject.Dispose();
                            }
                        }

                        throw new InvalidOperationException(
                            SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.InstanceOfMsvmVSSDFounded, setting.Count, "Msvm_VirtualSystemSettingData"));
                    }

                    // The collection is disposed by the using block, but this object is returned
                    // and the caller must dispose it; callers here use WithDispose.
                    var an = setting.Cast<ManagementObject>().First();
                    return an;
                }
                catch (ManagementException)
                {
                    // Querying the collection can raise ManagementException. If the management
                    // service can no longer be found, the error is replaced with the
                    // service-offline message.
                    if (!this.IsVirtualSystemManagementServiceRunning())
                    {
                        throw new InvalidOperationException(VirtualizationLocalization.VirtualMachineManagementServiceIsOffline);
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the virtual machine setting data.
        /// </summary>
        /// <param name="virtualMachine">The virtual machine.</param>
        /// <returns>The VM setting data object.</returns>
        protected static ManagementObject GetVirtualMachineSettingData(ManagementObject virtualMachine)
        {
            // Unlike the instance overload, there is no count check and no ManagementException
            // translation here, and the collection is not wrapped in a using block.
            var setting = virtualMachine.GetRelated(
                "Msvm_VirtualSystemSettingData", // Class Name
                "Msvm_SettingsDefineState", // Association Class Name
                null, // Specifies the results to be returned from each endpoint.
                null, // Specifies the results to be returned from each endpoint.
                "SettingData", // Specifies the role of the source object in the association.
                "ManagedElement", // Specifies the role of both endpoints. 
                // The name of the role is the name of the property that refers to an endpoint.
                false, // Indicates whether to retrieve only the first instance of a query.
                null // Options to be used by the operation.
                );
            var vmSettingData = setting.GetFirstOrDefaultObjectFromCollection();
            return vmSettingData;
        }

        /// <summary>
        /// Gets the virtual machine concrete setting data, e.g. Msvm_KeyboardSettingData, Msvm_Synthetic3DDisplayControllerSettingData etc
        /// </summary>
        /// <param name="concreteSettingName">The concreteSettingName as on the dictionary: http://msdn.microsoft.com/en-us/library/dd315246.aspx#associations </param>
        /// <returns>
        /// The concrete setting data.
        /// </returns>
        protected ManagementObject GetVirtualMachineConcreteSettingData(string concreteSettingName)
        {
            ManagementObject result = null;
            var settingData = this.GetVirtualMachineSettingData();
            WithDispose(
                () =>
                {
                    using (var setting = settingData.GetRelated(
                        concreteSettingName, // Class Name
                        "Msvm_VirtualSystemSettingDataComponent", // Association Class Name
                        null, // Specifies the results to be returned from each endpoint.
                        null, // Specifies the results to be returned from each endpoint.
                        "PartComponent", // Specifies the role of the source object in the association.
                        "GroupComponent", // Specifies the role of both endpoints. 
                        // The name of the role is the name of the property that refers to an endpoint.
                        false, // Indicates whether to retrieve only the first instance of a query.
                        null // Options to be used by the operation.
                        ))
                    {
                        // Exactly one instance of the requested class must exist; any other count
                        // disposes all results and throws.
                        if (setting.Count != 1)
                        {
                            foreach (var managementBaseObject in setting)
                            {
                                if (managementBaseObject != null)
                                {
                                    managementBaseObject.Dispose();
                                }
                            }

                            throw new InvalidOperationException(
                        SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.InstanceOfMsvmVSSDFounded, setting.Count, concreteSettingName));
                        }

                        // The caller owns the returned object. Only the parent setting data is
                        // disposed by WithDispose.
                        result = setting.Cast<ManagementObject>().First();
                    }
                },
                settingData);
            return result;
        }

        /// <summary>
        /// Executes the specified <paramref name="clientAsyncCall" /> operation asynchronously.
        /// Supports client side cancellation.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="clientAsyncCall">The client async call.</param>
        /// <param name="canBeCanceled">if set to <c>true</c> [can be canceled].</param>
        /// <returns>
        /// The object returned by the specified <paramref name="clientAsyncCall" /> completed task call.
        /// </returns>
        protected T CallWithCancellation<T>(Func<T> clientAsyncCall, bool canBeCanceled = true)
        {
            // Runs the call on a pool thread so the caller's wait can observe the token.
            // Cancelling only ends the wait with OperationCanceledException; the WMI call already
            // started keeps running on the worker.
            var operationTask = Task.Run(() => clientAsyncCall());

            try
            {
                // With canBeCanceled false the wait uses CancellationToken.None, so it returns
                // only when the call has finished or failed.
                operationTask.Wait(canBeCanceled ? this.CancellationToken : CancellationToken.None);
            }
            catch (AggregateException ex)
            {
                // Unwraps the task's AggregateException so callers catch the original type, such
                // as the InvalidOperationException thrown inside Attach.
                if (ex.InnerException != null)
                {
                    throw ex.InnerException;
                }

                // Reached only for an aggregate that carries no inner exception.
                throw;
            }

            // Wait has already returned without throwing, so the task has completed and Result
            // neither blocks nor throws.
            var result = operationTask.Result;
            return result;
        }

        /// <summary>
        /// Executes the specified <paramref name="clientAsyncCall"/> operation asynchronously. Supports client side cancellation.
        /// </summary>
        /// <param name="clientAsyncCall">The client async call.</param>
        protected void ExecuteWithCancellation(Action clientAsyncCall, bool canBeCanceled = true)
        {
            // Same pattern as CallWithCancellation for calls with no result: cancellation stops
            // only the wait, not the running WMI work.
            var operationTask = Task.Run(() => clientAsyncCall());

            try
            {
                operationTask.Wait(canBeCanceled ? this.CancellationToken : CancellationToken.None);
            }
            catch (AggregateException ex)
            {
                if (ex.InnerException != null)
                {
                    throw ex.InnerException;
                }

                throw;
            }
        }

        /// <summary>
        /// Performs actions over disposable objects and disposes them afterwards.
        /// </summary>
        /// <param name="act">The act.</param>
        /// <param name="args">The args.</param>
        protected static void WithDispose(Action act, params ManagementBaseObject[] args)
        {
            try
            {
                // The arguments are disposed even when act throws. Null entries and a null array
                // are skipped.
                act();
            }
            finally
            {
                if (args != null)
                {
                    foreach (var o in args)
                    {
                        if (o != null)
                        {
                            o.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Obtains the virtual system management service.
        /// </summary>
        /// <returns>The virtual system management service object.</returns>
        protected ManagementObject ObtainVirtualSystemManagementService()
        {
            // Obtain a reference to the Virtual System Management Service object.
            var virtualSystemManagementService =
                this.HyperVWmiConnection.Wmi.FindManagementObject("Msvm_VirtualSystemManagementService");

            return virtualSystemManagementService;
        }

        #region Private Members

        /// <summary>
        /// Passes a null configuration, so no configuration-based creation is attempted.
        /// </summary>
        private bool InitializeAndAttachInternal(string name, string description, string location)
        {
            return this.InitializeAndAttachInternal(name, description, location, null);
        }
    
        /// <summary>
        /// Initializes and attaches the specified name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="description">The description.</param>
        /// <param name="location">The location.</param>
        /// <param name="configuration">The configuration</param>
        /// <returns>Indication, whether VM was created.</returns>
        private bool InitializeAndAttachInternal(
            string name,
            string description,
            string location,
            HyperVVirtualMachineConfiguration configuration)
        {
            // An existing machine is found by its location, not by name, so a reused machine may
            // still carry another name until it is renamed below.
            this.VirtualMachine = this.HyperVHelper.FindExistingVirtualMachine(this.HyperVWmiConnection, location);

            var isNew = false;
            if (this.VirtualMachine != null)
            {
                // Reused machine: its state is validated and it is renamed. No configuration is
                // applied, so the status records only whether one was supplied.
                this.ValidateVirtualMachineState(name);
                this.RenameVirtualMachineIfNeeded(name);
                this.ConfigurationSetupStatus = new ConfigurationSetupStatus
                {
                    ConfigurationProvided = configuration != null && !configuration.ConfigurationFiles.IsNullOrEmpty()
                };
            }
            else
            {
                // Only this branch makes the method return true.
                this.CreateNewVirtualMachine(name, description, location, configuration);
                isNew = true;
            }

            // The export marker is set on both new and reused machines but never on V1 hosts.
            // Dispose clears it under the same version check.
            if (this.HyperVHelper.GetHyperVVersion() != HyperVVersion.V1)
            {
                this.MarkVirtualMachineAsExporting();
            }

            // Attachment fields are set only after creation or reuse succeeds. If anything above
            // throws, the instance stays unattached.
            this.Attached = true;
            this.Name = name;
            this.Location = location;

            // The setting data object is disposed as soon as the BIOS serial has been copied out.
            var settingData = this.GetVirtualMachineSettingData();
            WithDispose(
                () =>
                {
                    this.BiosSerialNumber = settingData.GetSafeValueOrDefault<string>("BIOSSerialNumber");
                }, settingData);

            // Sanity check
            this.CheckIfAttached();

            return isNew;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Implements a fallback logic")]
        private void CreateNewVirtualMachine(
            string name,
            string description,
            string location,
            HyperVVirtualMachineConfiguration configuration)
        {
            // initialized properly to track if configuration was applied correctly or fallback logic was used
            this.ConfigurationSetupStatus = new ConfigurationSetupStatus
                {
                    ConfigurationProvided = configuration != null && !configuration.ConfigurationFiles.IsNullOrEmpty()
                };

            if (this.ConfigurationSetupStatus.ConfigurationProvided)
            {
                try
                {
                    // A failure in the rename that follows creation is caught by the same handler
                    // as a failed creation.
                    this.VirtualMachine = this.CreateNewAndAttachInternal(name, description, location, configuration);
                    this.RenameVirtualMachineIfNeeded(name);
                }
                catch (Exception e)
                {
                    // The exception is kept for callers and logged. It is not rethrown, so the
                    // default creation below can still run.
                    this.ConfigurationSetupStatus.FailureReason = e;
                    _logger.ErrorException(
                        e, "Failed to create a virtual machine '{0}' from configuration files. We'll fallback to a default export logic", name);
                }
            }

            if (!this.ConfigurationSetupStatus.ConfigurationSetupSucceeded)
            {
                // Runs whenever ConfigurationSetupSucceeded is false. Exceptions from this default
                // path propagate to the caller.
                this.VirtualMachine = this.CreateNewAndAttachInternal(name, description, location);
            }
        }

        private void CheckIfAttached()
        {
            if (!this.IsAttached())
            {
                throw new InvalidOperationException(
                    SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.VirtMachineHasntCreatedOrNotEstab, this.Name));
            }
        }

        /// <summary>
        /// Determines whether this instance is attached.
        /// </summary>
        /// <returns>
        /// Is attached.
        /// </returns>
        private bool IsAttached()
        {
            // Both checks are needed: DisposeVm nulls the object without clearing the flag.
            return this.Attached && this.VirtualMachine != null;
        }

        private void MarkVirtualMachineAsExporting()
        {
            this.SetExportNotesInternal(true);
        }

        private void MarkVirtualMachineExportFinished()
        {
            this.SetExportNotesInternal(false);
        }

        /// <summary>
        /// Called to set ExportInProgress note to protect VM if monitor will reboot
        /// </summary>
        /// <param name="isExportActive">if true - sets note to ExportInProgress, else to empty</param>
        protected abstract void SetExportNotesInternal(bool isExportActive);
        
        private void DisposeVm()
        {
            if (this.VirtualMachine != null)
            {
                // The object is nulled after disposal so IsAttached reports false from then on.
                this.VirtualMachine.Dispose();
                this.VirtualMachine = null;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Just log the exception")]
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Repeated Dispose calls are no-ops once the flag is set.
                if (!this._disposed)
                {
                    try
                    {
                        // Clearing the export note comes first, while the connection and the
                        // machine object are still alive. Errors are logged and swallowed so the
                        // WMI objects below are still released.
                        if (this.HyperVHelper.GetHyperVVersion() != HyperVVersion.V1)
                        {
                            this.MarkVirtualMachineExportFinished();
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Log(LogLevel.Error, "Something was wrong: " + e);
                    }

                    // The connection is disposed and cleared, so later calls that go through
                    // HyperVWmiConnection cannot be made on this instance.
                    if (this.HyperVWmiConnection != null)
                    {
                        this.HyperVWmiConnection.Dispose();
                        this.HyperVWmiConnection = null;
                    }

                    if (this.VirtualSystemManagementService != null)
                    {
                        this.VirtualSystemManagementService.Dispose();
                        this.VirtualSystemManagementService = null;
                    }

                    this.DisposeVm();

                    this._disposed = true;
                }
            }
        }

        private bool IsVirtualSystemManagementServiceRunning()
        {
            // Obtain a reference to the Virtual System Management Service object.
            var virtualSystemManagementService =
                this.HyperVWmiConnection.Wmi.FindManagementObject("Msvm_VirtualSystemManagementService");
            // Finding the service object is taken to mean the service is running. This only
            // chooses which error message is thrown.
            return virtualSystemManagementService != null;
        }
        #endregion
    }
}
