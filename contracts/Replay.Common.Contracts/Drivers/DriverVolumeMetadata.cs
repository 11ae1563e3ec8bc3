using System;

namespace Replay.Common.Contracts.Drivers
{
    /// <summary>
    /// The change-tracking record of a volume: its driver id, the epochs and its state.
    /// </summary>
    public class DriverVolumeMetadata
    {
        public Guid Id { get; set; }

        public uint EpochNumber { get; set; }

        public uint PreviousEpochNumber { get; set; }

        public uint RestoredEpochNumber { get; set; }

        public bool IsEnabled { get; set; }

        public bool IsClean { get; set; }
    }
}
