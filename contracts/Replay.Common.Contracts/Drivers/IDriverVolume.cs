using System;
using System.Collections.Generic;
using System.Threading;
using Replay.Common.Containers.Contracts.Collections;

namespace Replay.Common.Contracts.Drivers
{
    /// <summary>
    /// Change tracking of one volume: its record (id, epochs, enabled and clean state) and the
    /// blocks (8 KiB) changed since the last clean mark or allocated on it.
    /// </summary>
    public interface IDriverVolume
    {
        bool IsEnabled { get; }

        bool IsClean { get; }

        bool HasId { get; }

        Guid Id { get; }

        uint EpochNumber { get; }

        uint PreviousEpochNumber { get; }

        uint RestoredEpochNumber { get; }

        void Enable();

        void Enable(uint newEpochNumber, bool generateNewGuid);

        void Disable();

        void DeleteLogsAndMarkClean();

        IBitmap GetChangedBlocks(CancellationToken cancellationToken);

        IBitmap GetAllocatedBlocks();

        /// <summary>Null arguments leave their value unchanged.</summary>
        void ChangeDriverMetadata(uint? newEpochNumber, uint? previousEpochNumber, uint? restoredEpochNumber, string logFilePath);

        IEnumerable<string> EnumerateChangeLogFiles();

        IDictionary<string, ulong> EnumerateChangeLogFilesSizes();

        DriverVolumeMetadata GetDriverVolumeMetadata();

        void SetDirty();
    }
}
