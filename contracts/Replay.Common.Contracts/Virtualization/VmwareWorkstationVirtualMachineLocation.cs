namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A VMware Workstation machine: the folder that holds it and its name.
    /// </summary>
    public class VmwareWorkstationVirtualMachineLocation : VirtualMachineLocation, IVmwareWorkstationVirtualMachineLocation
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

        public string FullTargetPath => global::System.IO.Path.Combine(Path, Name);

        public override string Description => FullTargetPath;
    }
}
