namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A VirtualBox machine: the folder that holds it, its name and, for an existing one, its uuid
    /// (replaced by the one found on disk when they differ); the account VirtualBox is run as.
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

        public string Uuid { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public override string Description => Path + "/" + Name;
    }
}
