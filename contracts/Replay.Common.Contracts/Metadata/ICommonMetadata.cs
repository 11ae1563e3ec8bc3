using System;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Metadata.DeviceDrivers;
using Replay.Common.Contracts.Metadata.EC2;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// An agent's machine in full: the summary plus its build, the OS caption and service pack,
    /// firmware, processors, network, controllers and the cloud it runs in (Ec2Metadata: its EC2
    /// instance, null unless it runs in EC2).
    /// </summary>
    public interface ICommonMetadata : ICommonSummaryMetadata
    {
        Version Version { get; set; }

        string ServerCertificateThumbprint { get; set; }

        string OSCaption { get; set; }

        string CSDVersion { get; set; }

        bool SecureBoot { get; set; }

        bool HasSwapPartition { get; set; }

        BiosType BiosType { get; set; }

        string FullyQualifiedDomainName { get; set; }

        ProcessorCollection Processors { get; set; }

        IPAddressesCollection IPAddresses { get; set; }

        NetworkAdapterCollection NetworkAdapters { get; set; }

        StorageControllersCollection StorageControllers { get; set; }

        DevicesCollection Devices { get; set; }

        DriversCollection Drivers { get; set; }

        bool IsEc2Instance { get; set; }

        Ec2Metadata Ec2Metadata { get; set; }

        CloudType CloudType { get; set; }
    }
}
