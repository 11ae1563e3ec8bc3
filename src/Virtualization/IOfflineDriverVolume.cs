/*
 * Exposes a volume's flags as a raw uint, epoch setting, clean marking of the failover file, and
 * creation of a log file along with a list of its allocated clusters.
 */
using System.Collections.Generic;
using Replay.Common.Contracts.Win32Api;

namespace Replay.Common.Implementation.Virtualization
{
    public interface IOfflineDriverVolume
    {
        uint GetFlags();

        void SetFlags(uint flags);

        void SetFailoverFileClean();

        void SetEpoch(uint newEpochNumber, uint previousEpochNumber);

        ICollection<ClusterExtent> GetLogFileAllocatedClusters();

        void CreateLogFileForPostProcessingChanges();
    }
}
