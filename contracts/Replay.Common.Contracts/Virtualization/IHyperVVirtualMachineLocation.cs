using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A Hyper-V target: the host and how to reach it (directly or through the Hyper-V agent on
    /// Port), and the folder of the machine's disks.
    /// </summary>
    public interface IHyperVVirtualMachineLocation : IVirtualMachineLocation
    {
        string HyperVServerAddress { get; }

        string VirtualDisksLocation { get; set; }

        uint Port { get; }

        string UserName { get; }

        string Password { get; }

        HyperVExtendedParameters ExtendedParameters { get; }

        bool UseVirtualMachineConfigurationFiles { get; }

        UserSnapshotType SnapshotsType { get; }
    }
}
