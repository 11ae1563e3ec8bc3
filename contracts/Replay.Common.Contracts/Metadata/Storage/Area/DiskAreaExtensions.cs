using Replay.Common.Contracts.Storage;

namespace Replay.Common.Contracts.Metadata.Storage.Area
{
    /// <summary>
    /// Turns the storage service's disk areas into metadata.
    /// </summary>
    public static class DiskAreaExtensions
    {
        public static AreaMetadata GetAreaMetadata(this IDiskArea area)
        {
            return new AreaMetadata { Offset = area.Offset, Size = area.Size, WidthFactor = area.WidthFactor };
        }
    }
}
