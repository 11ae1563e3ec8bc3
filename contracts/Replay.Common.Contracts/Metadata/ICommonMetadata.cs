using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// What an agent reports of its protected machine's system and volumes.
    /// </summary>
    public interface ICommonMetadata
    {
        OperatingSystemFamily OSVersion { get; }

        ProcessorArchitecture OSArchitecture { get; }

        IList<Volume> Volumes { get; }
    }
}
