// A virtual machine of the Hyper-V host stand-in (see HyperVAgentHost): its settings as the
// agent last set them.
using System.Collections.Generic;
using Replay.Common.Implementation.Virtualization.HyperV;
using Replay.Common.Implementation.WmiApi;

namespace Replay.Common.Client
{
    public class HyperVAgentHostMachine
    {
        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// The host folder that holds the machine and its disks.
        /// </summary>
        public string Location { get; set; }

        public string BiosSerialNumber { get; set; }

        public ushort ProcessorCount { get; set; } = 1;

        public ulong RamMegabytes { get; set; } = 512;

        public string AssetTag { get; set; }

        /// <summary>
        /// The virtual network of each adapter (" ": not connected).
        /// </summary>
        public IList<string> NetworkAdapters { get; } = new List<string>();

        public bool HasDvdDrive { get; set; }

        /// <summary>
        /// The host path of the image in the DVD drive.
        /// </summary>
        public string IsoPath { get; set; }

        /// <summary>
        /// Hyper-V's first generation order at first: DVD, hard disk, network, floppy.
        /// </summary>
        public IList<WmiDefinitions.BootDevice> BootOrder { get; } = new List<WmiDefinitions.BootDevice>
        {
            WmiDefinitions.BootDevice.CdRom, WmiDefinitions.BootDevice.HardDisk, WmiDefinitions.BootDevice.NetworkAdapter, WmiDefinitions.BootDevice.Floppy
        };

        /// <summary>
        /// The attached disk files (host paths) and their controllers.
        /// </summary>
        public IList<StorageControllerDisk> Disks { get; } = new List<StorageControllerDisk>();

        /// <summary>
        /// Hyper-V's own snapshots (checkpoints) of the machine, none unless set.
        /// </summary>
        public int Checkpoints { get; set; }
    }
}
