/*
 * Maps a virtual machine location to a concrete IVirtualMachine by testing it against each
 * supported target kind in a fixed order: VMware Workstation, ESXi, Hyper-V, VirtualBox, EC2 and
 * Azure. Workstation, ESXi and EC2 machines are constructed directly from the injected disk,
 * server and cache services. Hyper-V, VirtualBox and Azure are handed to their own factories.
 * Create and Attach share this dispatch; Attach also requires an existing .vmx file for
 * Workstation and calls the delegate factories' Attach methods. A location matching none of the
 * kinds, or a null one, ends in ArgumentOutOfRangeException.
 */
namespace Replay.Common.Implementation.Virtualization
{
    using Contracts.Cloud.Credentials;
    using Contracts.Metadata;
    using Contracts.Virtualization;
    using Contracts.Virtualization.Azure;
    using Contracts.Virtualization.HyperV;
    using Contracts.Virtualization.VddkApi;
    using Contracts.Virtualization.VSphereApi;
    using Contracts.Win32Api;
    using EC2;
    using EC2Api;
    using ESXi;
    using HyperV;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Threading;
    using VirtualBox;
    using VMWare;
    using Vmdk;

    public class VirtualMachineFactory : IVirtualMachineFactory
    {
        private readonly IVmdkVirtualDiskFactory _virtualDiskFactory;
        private readonly IEsxServerCacheService _esxServerCacheService;

        private readonly IEC2ServerFactory _ec2ServerFactory;
        private readonly IEbsVirtualDiskFactory _ebsVirtualDiskFactory;
        private readonly IEbsDiskMounter _ebsDiskMounter;

        private readonly IMetadataCacheServiceAdapter _metadataCacheService;
        private readonly IHyperVVirtualMachineFactory _hyperVVirtualMachineFactory;
        private readonly IVirtualBoxVirtualMachineFactory _virtualBoxVirtualMachineFactory;
        private readonly IWindowsAzureVirtualMachineFactory _windowsAzureVirtualMachineFactory;
        private readonly IVddkApiFactory _vddkApiFactory;
        private readonly IWin32 _win32;

        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Mounter", Justification = "thing that mounts")]
        public VirtualMachineFactory(
            IVmdkVirtualDiskFactory virtualDiskFactory,
            IEsxServerCacheService esxServerCacheService,
            IEC2ServerFactory ec2ServerFactory,
            IEbsVirtualDiskFactory ebsDiskFactory,
            IEbsDiskMounter ebsDiskMounter,
            IMetadataCacheServiceAdapter metadataCacheService,
            IHyperVVirtualMachineFactory hyperVVirtualMachineFactory,
            IVirtualBoxVirtualMachineFactory virtualBoxVirtualMachineFactory,
            IWin32 win32,
            IWindowsAzureVirtualMachineFactory windowsAzureVirtualMachineFactory,
            IVddkApiFactory vddkApiFactory)
        {
            // Stores each dependency without null checks, so a missing dependency shows up only
            // when a branch that uses it runs.
            _virtualBoxVirtualMachineFactory = virtualBoxVirtualMachineFactory;
            _win32 = win32;
            _virtualDiskFactory = virtualDiskFactory;
            _esxServerCacheService = esxServerCacheService;
            _ec2ServerFactory = ec2ServerFactory;
            _ebsDiskMounter = ebsDiskMounter;
            _ebsVirtualDiskFactory = ebsDiskFactory;
            _vddkApiFactory = vddkApiFactory;
            _metadataCacheService = metadataCacheService;
            _hyperVVirtualMachineFactory = hyperVVirtualMachineFactory;
            _windowsAzureVirtualMachineFactory = windowsAzureVirtualMachineFactory;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "We need to have it for a proper export support")]
        public IVirtualMachine Create(
            IVirtualMachineLocation location, 
            VirtualMachineParameters virtualMachineParameters, 
            ICommonMetadata agentMetadata, 
            CloudCredentials credentials,
            CancellationToken cancellationToken)
        {
            // The first matching type test wins, so a location object that implements more than
            // one location interface is treated as the earliest kind in this sequence.
            var workstationLocation = location as IVmwareWorkstationVirtualMachineLocation;
            if (workstationLocation != null)
                return new VmwareWorkstationVirtualMachine(
                    _virtualDiskFactory,
                    workstationLocation,
                    virtualMachineParameters,
                    _win32,
                    _vddkApiFactory,
                    cancellationToken);

            var esxLocation = location as IVmwareEsxVirtualMachineLocation;
            if (esxLocation != null)
                return new ESXiVirtualMachine(
                    _virtualDiskFactory,
                    _esxServerCacheService,
                    esxLocation,
                    virtualMachineParameters,
                    _vddkApiFactory,
                    cancellationToken);

            var hyperVLocation = location as IHyperVVirtualMachineLocation;
            if (hyperVLocation != null)
            {
                // Hyper-V is the only kind that also receives the Version from cached metadata,
                // read through GetCached at the time of the call.
                return _hyperVVirtualMachineFactory.Create(
                    hyperVLocation, 
                    virtualMachineParameters, 
                    agentMetadata,
                    _metadataCacheService.GetCached().Version,
                    cancellationToken);
            }

            // VirtualBox is matched on the concrete VirtualBoxVirtualMachineLocation class rather
            // than an interface, so only that class or a subclass takes this branch.
            var virtualBoxLocation = location as VirtualBoxVirtualMachineLocation;
            if (virtualBoxLocation != null)
            {
                return _virtualBoxVirtualMachineFactory.Create(
                    virtualBoxLocation, 
                    virtualMachineParameters, 
                    agentMetadata);
            }

            var ec2Location = location as IEC2VirtualMachineLocation;
            if (ec2Location != null)
            {
                // The as cast yields null when credentials is null or of another credential type,
                // and that null is passed to EC2VirtualMachine without any error here.
                var amazonCredentials = credentials as AmazonCredentials;
                return new EC2VirtualMachine(
                    _ec2ServerFactory, 
                    _ebsVirtualDiskFactory, 
                    ec2Location,
                    _ebsDiskMounter,
                    _metadataCacheService,
                    virtualMachineParameters,
                    agentMetadata,
                    amazonCredentials);
            }

            var windowsAzureConnection = location as IWindowsAzureVirtualMachineLocation;
            if (windowsAzureConnection != null)
            {
                // Same pattern as EC2: only WindowsAzureResourceManagerCredentials survive the
                // cast, and anything else reaches the Azure factory as null.
                var azureCredentials = credentials as WindowsAzureResourceManagerCredentials;
                return _windowsAzureVirtualMachineFactory.Create(
                    windowsAzureConnection, 
                    virtualMachineParameters, 
                    agentMetadata,
                    azureCredentials , 
                    cancellationToken);
            }
            // Reached for an unsupported location type and also for a null location, since every
            // as cast above yields null. The parameter name is reported as "location".
            throw new ArgumentOutOfRangeException("location", VirtualizationLocalization.VirtualMachineLocationHasUnsupType);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "We've got too many export types")]
        public IVirtualMachine Attach(
            IVirtualMachineLocation location,
            VirtualMachineParameters virtualMachineParameters,
            ICommonMetadata agentMetadata,
            CloudCredentials credentials,
            CancellationToken cancellationToken)
        {
            var workstationLocation = location as IVmwareWorkstationVirtualMachineLocation;
            if (workstationLocation != null)
            {
                // Attach requires the VM to exist. The path is FullTargetPath joined with Name
                // plus ".vmx", so FullTargetPath "D:\VMs\Srv" and Name "Srv" give
                // "D:\VMs\Srv\Srv.vmx". If that file is absent, a FileNotFoundException carrying
                // the path is thrown before any machine object is built.
                var vmxFilePath = Path.Combine(workstationLocation.FullTargetPath, workstationLocation.Name + ".vmx");
                if (!File.Exists(vmxFilePath))
                    throw new FileNotFoundException(VirtualizationLocalization.TheSpecVMDoesntExist, vmxFilePath);

                return new VmwareWorkstationVirtualMachine(
                    _virtualDiskFactory,
                    workstationLocation,
                    virtualMachineParameters,
                    _win32,
                    _vddkApiFactory,
                    cancellationToken);
            }
            // This method makes no existence check for ESXi and builds the same object as Create.
            var esxLocation = location as IVmwareEsxVirtualMachineLocation;
            if (esxLocation != null)
                return new ESXiVirtualMachine(
                    _virtualDiskFactory,
                    _esxServerCacheService,
                    esxLocation,
                    virtualMachineParameters,
                    _vddkApiFactory,
                    cancellationToken);

            var hyperVLocation = location as IHyperVVirtualMachineLocation;
            // Unlike Create, the Hyper-V, VirtualBox and Azure factories are called through their
            // Attach methods, with the same arguments as the matching Create calls.
            if (hyperVLocation != null)
                return _hyperVVirtualMachineFactory.Attach(hyperVLocation, 
                    virtualMachineParameters, 
                    agentMetadata, 
                    _metadataCacheService.GetCached().Version, 
                    cancellationToken);
            
            var virtualBoxLocation = location as VirtualBoxVirtualMachineLocation;
            if (virtualBoxLocation != null)
                return _virtualBoxVirtualMachineFactory.Attach(
                    virtualBoxLocation, 
                    virtualMachineParameters,
                    agentMetadata);

            var ec2Location = location as IEC2VirtualMachineLocation;
            if (ec2Location != null)
            {
                // EC2 attach builds the same EC2VirtualMachine as Create, with credentials
                // narrowed to AmazonCredentials or null.
                var amazonCredentials = credentials as AmazonCredentials;
                return new EC2VirtualMachine(_ec2ServerFactory, _ebsVirtualDiskFactory, ec2Location, _ebsDiskMounter,
                    _metadataCacheService, virtualMachineParameters, agentMetadata, amazonCredentials);
            }
            var windowsAzureConnection = location as IWindowsAzureVirtualMachineLocation;
            if (windowsAzureConnection != null)
            {
                var azureCredentials = credentials as WindowsAzureResourceManagerCredentials;
                return _windowsAzureVirtualMachineFactory.Attach(
                    windowsAzureConnection,
                    virtualMachineParameters,
                    agentMetadata,
                    azureCredentials,
                    cancellationToken);
            }

            // The type order matches Create, so any given location resolves to the same kind in
            // both methods, and an unsupported or null location ends here.
            throw new ArgumentOutOfRangeException("location", VirtualizationLocalization.VirtualMachineLocationHasUnsupType);
        }
    }
}
