using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.TevoLib
{
    /// <summary>
    /// A cluster shared volume as the driver library reports it.
    /// </summary>
    public class CsvVolumeInfo
    {
        public VolumeName VolumeName { get; set; }
    }
}
