using Replay.Common.Contracts.Export;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A VMware Workstation machine: the folder that holds it and its name, and the VMware proxy
    /// process its disks are reached through.
    /// </summary>
    public class VmwareWorkstationVirtualMachineLocation : VirtualMachineLocation, IVmwareWorkstationVirtualMachineLocation, IVMProxyProcessDescriptor
    {
        public VmwareWorkstationVirtualMachineLocation(string path, string name)
            : base(name)
        {
            Path = path;
        }

        public VmwareWorkstationVirtualMachineLocation(string path, string name, VmwareVersion vmwareVersion)
            : this(path, name)
        {
            VmwareVersion = vmwareVersion;
        }

        public string Path { get; }

        public VmwareVersion? VmwareVersion { get; }

        public VMProxyProcessDescription ProxyProcessDescription { get; set; }

        public string FullTargetPath => global::System.IO.Path.Combine(Path, Name);

        public override string Description => FullTargetPath;
    }
}
