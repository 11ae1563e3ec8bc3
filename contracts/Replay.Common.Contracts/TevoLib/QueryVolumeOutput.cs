using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.TevoLib
{
    /// <summary>
    /// What the virtual-disk driver reports of one of its volumes.
    /// </summary>
    public class QueryVolumeOutput
    {
        /// <summary>The kernel name of the volume (\??\Volume{...}).</summary>
        public VolumeName VolumeName { get; set; }

        /// <summary>The volume image id.</summary>
        public string ImageFile { get; set; }

        public uint Epoch { get; set; }

        public uint StartEpoch { get; set; }

        /// <summary>The mount flags.</summary>
        public ushort Flags { get; set; }

        public uint StreamCount { get; set; }

        /// <summary>The Replay Engine's IPv4 address bytes in memory order.</summary>
        public uint ReplayEngineIPAddress { get; set; }

        public uint ReplayEnginePort { get; set; }

        /// <summary>The header of the file that holds the volume image.</summary>
        public byte[] Header { get; set; }
    }
}
