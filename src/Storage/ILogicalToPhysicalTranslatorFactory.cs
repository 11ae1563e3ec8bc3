using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Implementation.Storage
{
    public interface ILogicalToPhysicalTranslatorFactory
    {
        /// <param name="volume">Stateful volume metadata (because of the volume allocation bitmap).</param>
        /// <param name="disks">Order important.</param>
        /// <returns>Translator. State: logical to physical translations.</returns>
        ILogicalToPhysicalTranslator Create(Contracts.Metadata.Storage.Volume volume, IEnumerable<IDiskMetadata> disks,
            IEnumerable<LogicalToPhysicalMapping> volumeMappings, uint volumeAllocationUnitSize);
    }
}
