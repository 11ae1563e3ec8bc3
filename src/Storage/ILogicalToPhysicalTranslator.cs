/*
 * Translates a range of logical clusters, given as a cluster offset and a cluster length, into a
 * collection of logical-to-physical mappings; the call can throw a file system metadata reader
 * exception.
 */
using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Implementation.Storage
{
    public interface ILogicalToPhysicalTranslator
    {
        /// <exception cref="FileSystemMetadataReaderException" />
        /// <see cref="LogicalToPhysicalTranslatorFactory.Create"/>.
        /// <seealso cref="LogicalSegmentListExtensions.GetTotalLength"/>.
        ICollection<LogicalToPhysicalMapping> TranslateLogicalRangeToPhysical(ulong clusterOffset, ulong clusterLength);
    }
}
