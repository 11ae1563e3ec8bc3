using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// What an agent reports of its protected machine.
    /// </summary>
    public class AgentMetadata
    {
        public OperatingSystemFamily OSVersion { get; set; }

        public ProcessorArchitecture OSArchitecture { get; set; }
    }
}
