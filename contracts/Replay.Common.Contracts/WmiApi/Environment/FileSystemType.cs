namespace Replay.Common.Contracts.WmiApi.Environment
{
    /// <summary>
    /// File systems by the names Win32_Volume.FileSystem gives (matched without case).
    /// </summary>
    public enum FileSystemType
    {
        Unknown = 0,
        Fat,
        Fat32,
        ExFat,
        Ntfs,
        ReFS,
        Cdfs,
        Udf,
        Csvfs
    }
}
