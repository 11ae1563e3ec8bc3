using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Network;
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
        }

        public OperatingSystemFamily OperatingSystemFamily { get; set; }

        public ushort ProcessorCount { get; set; }

        public ushort CoresPerProcessor { get; set; }

        public ulong RamMegabytes { get; set; }

        public BiosType SystemBiosType { get; set; }

        public string AssetTag { get; set; }

        public ushort EthernetAdapterCount { get; set; }

        public List<NetworkAdapter> NetworkAdapters { get; set; }

        public VirtualMachineConfigurationFileCollection ConfigurationFiles { get; set; }
    }
}
