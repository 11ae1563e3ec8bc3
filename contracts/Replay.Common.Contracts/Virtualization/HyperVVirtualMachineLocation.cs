using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A Hyper-V machine: the folder on the host, its name and the host's address, with the
    /// credentials, agent port and Hyper-V settings to reach and build it. The disks go to the
    /// folder unless VirtualDisksLocation is set otherwise.
    /// </summary>
    public class HyperVVirtualMachineLocation : VirtualMachineLocation, IHyperVVirtualMachineLocation
    {
        public HyperVVirtualMachineLocation(string path, string name, string server)
            : base(name)
        {
            Path = path;
            Server = server;
            VirtualDisksLocation = path;
            ExtendedParameters = new HyperVExtendedParameters();
            SnapshotsType = UserSnapshotType.Disabled;
        }

        public string Path { get; }

        public string Server { get; }

        public string HyperVServerAddress => Server;

        public string VirtualDisksLocation { get; set; }

        public uint Port { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public HyperVExtendedParameters ExtendedParameters { get; set; }

        public bool UseVirtualMachineConfigurationFiles { get; set; }

        public UserSnapshotType SnapshotsType { get; set; }

        public override string Description => Server + ":" + Path + "/" + Name;
    }
}
