/*
 * Holds a list of RAID virtual disk summaries and can be built empty or from any sequence.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata
{
    /// <summary>
    /// Summaries of RAID virtual disks.
    /// </summary>
    public class StorageVolumeSummaryCollection : Collection<StorageVolumeSummary>
    {
        public StorageVolumeSummaryCollection()
        {
        }

        /// <summary>
        /// ToList copies the sequence into the list the Collection wraps, so later changes to the
        /// source do not show; a null source makes ToList throw ArgumentNullException.
        /// </summary>
        public StorageVolumeSummaryCollection(IEnumerable<StorageVolumeSummary> summaries)
            : base(summaries.ToList())
        {
        }
    }
}
