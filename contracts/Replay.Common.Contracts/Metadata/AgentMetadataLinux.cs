using Replay.Common.Contracts.Lvm;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// Metadata of a Linux agent, with the machine's LVM layout (null without LVM).
    /// </summary>
    public class AgentMetadataLinux : AgentMetadata
    {
        public LvmMetadata LvmMetadata { get; set; }
    }
}
