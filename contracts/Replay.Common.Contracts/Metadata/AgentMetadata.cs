/*
 * Carries what an agent reports about its machine as plain settable properties with no logic of
 * their own. It fills both ICommonMetadata and ICommonBasicMetadata, and AgentMetadataLinux
 * extends it with the LVM layout. Nothing here checks that a flag and its matching detail object
 * or collection agree.
 */
using System;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Metadata.DeviceDrivers;
using Replay.Common.Contracts.Metadata.EC2;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Storage.StorageSpaces;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.WmiApi.Environment;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// What an agent reports of its protected machine, with the metadata of the applications
    /// (Exchange, SQL Server, Oracle) on it; each is null when not gathered.
    /// </summary>
    public class AgentMetadata : ICommonMetadata, ICommonBasicMetadata
    {
        public Guid Id { get; set; }

        public Guid AgentId { get; set; }

        /// <summary>
        /// A System.Version, so comparisons go by Major, Minor, Build and Revision in that order.
        /// </summary>
        public Version Version { get; set; }

        public string HostName { get; set; }

        public string FullyQualifiedDomainName { get; set; }

        public string ServerCertificateThumbprint { get; set; }

        public OperatingSystemFamily OSVersion { get; set; }

        public ProcessorArchitecture OSArchitecture { get; set; }

        public string OSCaption { get; set; }

        public string CSDVersion { get; set; }

        public string OSPath { get; set; }

        public ulong PhysicalMemory { get; set; }

        public VirtualMachineType VirtualMachineType { get; set; }

        public bool SecureBoot { get; set; }

        public bool HasSwapPartition { get; set; }

        public BiosType BiosType { get; set; }

        /// <summary>
        /// None of the collection properties has an initializer, so each stays null until something
        /// assigns it; check for null before enumerating.
        /// </summary>
        public ProcessorCollection Processors { get; set; }

        public IPAddressesCollection IPAddresses { get; set; }

        public NetworkAdapterCollection NetworkAdapters { get; set; }

        public StorageControllersCollection StorageControllers { get; set; }

        public DevicesCollection Devices { get; set; }

        public DriversCollection Drivers { get; set; }

        public DiskCollection Disks { get; set; }

        public VolumesCollection Volumes { get; set; }

        public bool OSSupportsDeduplication { get; set; }

        public bool IsSingleInstanceStorageSupported { get; set; }

        public bool IsRefsSupported { get; set; }

        /// <summary>
        /// This flag and StoragePools, VirtualDisks and StorageNodes are set independently; a false
        /// flag does not clear or empty the collections.
        /// </summary>
        public bool IsStoragePoolEnabled { get; set; }

        public StoragePoolCollection StoragePools { get; set; }

        public VirtualDiskCollection VirtualDisks { get; set; }

        public StorageNodeCollection StorageNodes { get; set; }

        /// <summary>
        /// Set apart from Ec2Metadata with nothing tying the two, so check Ec2Metadata for null
        /// before use even when this is true.
        /// </summary>
        public bool IsEc2Instance { get; set; }

        public Ec2Metadata Ec2Metadata { get; set; }

        public CloudType CloudType { get; set; }

        public ExchangeMetadata ExchangeMetadata { get; set; }

        public SqlMetadata SqlMetadata { get; set; }

        public OracleMetadata OracleMetadata { get; set; }
    }
}
