namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A Hyper-V machine: the folder on the host, its name and the host's address.
    /// </summary>
    public class HyperVVirtualMachineLocation : VirtualMachineLocation
    {
        public HyperVVirtualMachineLocation(string path, string name, string server)
            : base(name)
        {
            Path = path;
            Server = server;
        }

        public string Path { get; }

        public string Server { get; }

        public override string Description => Server + ":" + Path + "/" + Name;
    }
}
