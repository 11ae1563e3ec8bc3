using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// The settings of a target virtual machine. NetworkAdapters null: EthernetAdapterCount
    /// adapters on the host's first network; empty: none. SystemBiosType: the firmware.
    /// </summary>
    public class VirtualMachineParameters
    {
        public VirtualMachineParameters()
        {
            ConfigurationFiles = new VirtualMachineConfigurationFileCollection();
            DisksToStorageControllerMapping = new Dictionary<StorageBusType, ICollection<uint>>();
        }

        /// <summary>A new name for an existing machine; none keeps its name.</summary>
        public string Name { get; set; }

        public string Uuid { get; set; }

        public OperatingSystemFamily OperatingSystemFamily { get; set; }

        /// <summary>The same family under the name the builder factory reads.</summary>
        public OperatingSystemFamily OSVersion
        {
            get { return OperatingSystemFamily; }
            set { OperatingSystemFamily = value; }
        }

        public ushort ProcessorCount { get; set; }

        public ushort CoresPerProcessor { get; set; }

        public uint RamMegabytes { get; set; }

        public ProcessorArchitecture OperatingSystemArchitecture { get; set; }

        public StorageBusType BusType { get; set; }

        /// <summary>The disk numbers on each kind of storage controller.</summary>
        public IDictionary<StorageBusType, ICollection<uint>> DisksToStorageControllerMapping { get; set; }

        public BiosType SystemBiosType { get; set; }

        public bool SecureBootEnabled { get; set; }

        /// <summary>Whether the guest needs hardware virtualization passed through (64-bit guests on a 32-bit host).</summary>
        public bool ExtendedHypervisorNeeded { get; set; }

        public string AssetTag { get; set; }

        public ushort EthernetAdapterCount { get; set; }

        public List<NetworkAdapter> NetworkAdapters { get; set; }

        public VirtualMachineConfigurationFileCollection ConfigurationFiles { get; set; }
    }
}
