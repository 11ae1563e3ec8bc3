namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A VirtualBox machine: the folder that holds it, its name and, for an existing one, its uuid.
    /// </summary>
    public class VirtualBoxVirtualMachineLocation : VirtualMachineLocation
    {
        public VirtualBoxVirtualMachineLocation(string path, string name, string uuid)
            : base(name)
        {
            Path = path;
            Uuid = uuid;
        }

        public string Path { get; }

        public string Uuid { get; }

        public override string Description => Path + "/" + Name;
    }
}
