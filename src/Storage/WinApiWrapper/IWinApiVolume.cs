namespace Replay.Common.Implementation.Storage.WinApiWrapper
{
    using Microsoft.Storage.Vds;

    /// <summary>
    /// A volume described through the Win32 volume calls.
    /// </summary>
    public interface IWinApiVolume : IVolumeInfo
    {
        FileSystemType FileSystemType { get; }

        bool ReadOnly { get; }

        /// <summary>The partition's size in bytes, which may exceed the file system's.</summary>
        ulong PartitionTotalSize { get; }
    }
}
