using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// The hardware and guest of a virtual machine to create or update on export.
    /// </summary>
    public class VirtualMachineParameters
    {
        public VirtualMachineParameters()
        {
            DisksToStorageControllerMapping = new Dictionary<StorageBusType, ICollection<uint>>();
            ConfigurationFiles = new VirtualMachineConfigurationFileCollection();
        }

        public string Name { get; set; }

        public string Uuid { get; set; }

        public long RamMegabytes { get; set; }

        public int ProcessorCount { get; set; }

        public uint CoresPerProcessor { get; set; }

        public ushort EthernetAdapterCount { get; set; }

        public NetworkAdapterCollection NetworkAdapters { get; set; }

        public OperatingSystemFamily OperatingSystemFamily { get; set; }

        public ProcessorArchitecture OperatingSystemArchitecture { get; set; }

        public StorageBusType BusType { get; set; }

        /// <summary>The disk numbers on each kind of storage controller.</summary>
        public IDictionary<StorageBusType, ICollection<uint>> DisksToStorageControllerMapping { get; set; }

        public BiosType SystemBiosType { get; set; }

        public bool SecureBootEnabled { get; set; }

        public string AssetTag { get; set; }

        /// <summary>Whether the guest needs hardware virtualization passed through (64-bit guests on a 32-bit host).</summary>
        public bool ExtendedHypervisorNeeded { get; set; }

        public VirtualMachineConfigurationFileCollection ConfigurationFiles { get; set; }
    }
}
