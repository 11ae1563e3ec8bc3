using System.Collections.Generic;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Where and how an EC2 standby instance is made: its subnet (VirtualPrivateCloudId), security
    /// groups and instance options.
    /// </summary>
    public interface IEC2VirtualMachineLocation : IVirtualMachineLocation
    {
        string VirtualPrivateCloudId { get; }

        IEnumerable<string> SecurityGroupIds { get; }

        bool CopyUserData { get; }

        bool EnableTerminationProtection { get; }

        bool TerminateOnShutdown { get; }

        bool EnableCloudwatch { get; }
    }
}
