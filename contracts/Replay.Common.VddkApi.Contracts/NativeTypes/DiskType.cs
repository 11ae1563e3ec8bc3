namespace Replay.Common.VddkApi.Contracts.NativeTypes
{
    /// <summary>
    /// VixDiskLibDiskType, with its numbers; the TwoGBMaxExtent kinds are split into 2 GB files.
    /// </summary>
    public enum DiskType
    {
        MonolithicSparse = 1,
        MonolithicFlat = 2,
        TwoGBMaxExtentSparse = 3,
        TwoGBMaxExtentFlat = 4
    }
}
