/*
 * Translates a range of clusters on a volume into one physical disk mapping, for a volume that
 * sits on exactly one disk extent. The constructor only stores the disks, the volume's extent list
 * and the allocation unit size. Translation checks that there is one extent and that the requested
 * range fits inside it. It then finds the extent's disk by number and turns the cluster offset
 * into a sector offset, using the allocation unit size divided by the disk's sector size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Implementation.Storage
{
    public class LogicalToPhysicalTranslatorSimple : ILogicalToPhysicalTranslator
    {
        readonly IEnumerable<IDiskMetadata> _disks;
        readonly IEnumerable<LogicalToPhysicalMapping> _volumeMapping;

        readonly uint _volumeAllocationUnitSize;


        /// <summary>
        /// Initializes a new instance of the <see cref="LogicalToPhysicalTranslatorSimple"/> class.
        /// NOTE: This expects the volumeMapping to have exactly one entry for each volume!
        /// </summary>
        /// <param name="disks">The disks.</param>
        /// <param name="volumeMapping">The volume mapping.</param>
        public LogicalToPhysicalTranslatorSimple(IEnumerable<IDiskMetadata> disks, IEnumerable<LogicalToPhysicalMapping> volumeMapping, uint volumeAllocationUnitSize)
        {
            _disks = disks;
            _volumeMapping = volumeMapping;
            _volumeAllocationUnitSize = volumeAllocationUnitSize;
        }

        public ICollection<LogicalToPhysicalMapping> TranslateLogicalRangeToPhysical(ulong clusterOffset, ulong clusterLength)
        {
            // The list is counted before Single so that zero or several extents give this message
            // instead of the generic Single exception.
            if ( _volumeMapping.Count() != 1 )
            {
                throw new InvalidOperationException("Volume has more than one disk extent or does not have any extents at all");
            }
            var extent = _volumeMapping.Single();

            // The end test uses the last requested cluster. With an extent at offset 0 and length
            // 100, a request at offset 90 with length 10 ends at cluster 99, and 99 <= 100 accepts
            // it.
            if ( extent.LogicalClusterOffset <= clusterOffset && extent.LogicalClusterOffset + extent.LogicalClusterLength >= clusterOffset + clusterLength - 1 )
            {
                var disk = _disks.SingleOrDefault(d => d.Number == extent.DiskNumber);
                if ( disk == null )
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Disk '{0}' has not been found", extent.DiskNumber ));
                }

                // This is integer division. A 4096-byte unit on 512-byte sectors gives 8, so
                // cluster 10 on an extent starting at sector 2048 maps to 2048 + 80 = 2128.
                ulong sectorsPerAllocationUnit = _volumeAllocationUnitSize / disk.BytesPerSector;
                ulong physicalSectorOffset = extent.PhysicalSectorOffset + clusterOffset*sectorsPerAllocationUnit;

                // The result keeps the caller's logical offset and length, not the extent's, and
                // is always a one-element list.
                var return1 = new LogicalToPhysicalMapping
                    {
                        DiskNumber = extent.DiskNumber,
                        LogicalClusterOffset = clusterOffset,
                        PhysicalSectorOffset = physicalSectorOffset,
                        LogicalClusterLength = clusterLength
                    };
                return new List<LogicalToPhysicalMapping> { return1 };
            }

            throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "No physical extents have been found for cluster offset '{0}' cluster length '{1}'. Extent disk #'{2}' LCL '{3}' LCF '{4}' PSF '{5}'", clusterOffset, clusterLength, extent.DiskNumber, extent.LogicalClusterLength, extent.LogicalClusterOffset, extent.PhysicalSectorOffset ));
        }
    }
}
