/*
 * Translates a range of logical clusters into per-disk physical pieces by walking a list of
 * mappings. Each mapping ties a run of logical clusters to a starting sector on one disk. Every
 * mapping that overlaps the requested range yields one clipped piece, and pieces come back in the
 * order the mappings are listed.
 */
using Replay.Common.Contracts.Storage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Replay.Common.Implementation.Storage
{
    public class LogicalToPhysicalTranslatorLvm : ILogicalToPhysicalTranslator
    {
        private readonly IEnumerable<IDiskMetadata> _disks;
        private readonly IEnumerable<LogicalToPhysicalMapping> _volumeMapping;
        private readonly uint _volumeAllocationUnitSize;

        public LogicalToPhysicalTranslatorLvm(IEnumerable<IDiskMetadata> disks, IEnumerable<LogicalToPhysicalMapping> volumeMapping, uint volumeAllocationUnitSize)
        {
            _disks = disks;
            _volumeMapping = volumeMapping;
            _volumeAllocationUnitSize = volumeAllocationUnitSize;
        }

        public ICollection<LogicalToPhysicalMapping> TranslateLogicalRangeToPhysical(ulong clusterOffset, ulong clusterLength)
        {
            var result = new List<LogicalToPhysicalMapping>();
            foreach (LogicalToPhysicalMapping map in _volumeMapping)
            {
                LogicalToPhysicalMapping overlap = null;

                // This is sectors per cluster on the mapping's disk: 4096-byte clusters on
                // 512-byte sectors give 8. Single throws if the disk number is absent or repeated.
                ulong diskSectorSize = _volumeAllocationUnitSize / _disks.Single(d => d.Number == map.DiskNumber).BytesPerSector;

                if (clusterOffset >= map.LogicalClusterOffset && clusterOffset < (map.LogicalClusterOffset + map.LogicalClusterLength))
                {
                    // offset is within current mapping
                    overlap = new LogicalToPhysicalMapping();
                    // When the start falls inside the mapping, the piece begins at the requested
                    // cluster and its sector moves by the cluster distance times sectors per
                    // cluster. For example, a mapping at cluster 100 and sector 2000, with a
                    // request at 120 and 8 sectors per cluster, gives sector 2160.
                    overlap.LogicalClusterOffset = map.LogicalClusterOffset + (clusterOffset - map.LogicalClusterOffset);
                    overlap.PhysicalSectorOffset = map.PhysicalSectorOffset + (overlap.LogicalClusterOffset - map.LogicalClusterOffset) * diskSectorSize;
                }
                else if (clusterOffset < map.LogicalClusterOffset && (clusterOffset + clusterLength) > map.LogicalClusterOffset)
                {
                    // current mapping offset only within disk range
                    overlap = new LogicalToPhysicalMapping();
                    // When the range starts before the mapping but reaches into it, the piece
                    // begins at the mapping's own start.
                    overlap.LogicalClusterOffset = map.LogicalClusterOffset;
                    overlap.PhysicalSectorOffset = map.PhysicalSectorOffset;
                }

                if (overlap != null)
                {
                    // A range that ends inside the mapping keeps its own end. In the example, 120
                    // plus 10 ends at 130, within 100 plus 50, so the length is 10.
                    if ((clusterOffset + clusterLength) <= (map.LogicalClusterOffset + map.LogicalClusterLength))
                    {
                        // disk range fits current mapping range
                        overlap.LogicalClusterLength = clusterOffset >= map.LogicalClusterOffset ?
                                clusterLength : (clusterLength - (map.LogicalClusterOffset - clusterOffset));
                    }
                    else
                    {
                        // Otherwise the piece runs to the mapping's end: the mapping length minus
                        // the distance from the mapping start to the piece start.
                        overlap.LogicalClusterLength = map.LogicalClusterOffset >= overlap.LogicalClusterOffset ?
                            map.LogicalClusterLength - (map.LogicalClusterOffset - overlap.LogicalClusterOffset) :
                            map.LogicalClusterLength - (overlap.LogicalClusterOffset - map.LogicalClusterOffset);
                    }

                    overlap.DiskNumber = map.DiskNumber;

                    result.Add(overlap);
                }
            }

            return result;
        }
    }
}
