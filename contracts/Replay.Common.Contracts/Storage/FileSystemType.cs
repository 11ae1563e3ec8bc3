namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// File system of a volume. The upper-case and other spellings are aliases the callers use.
    /// </summary>
    public enum FileSystemType
    {
        Unknown = 0,
        Fat = 1,
        Fat32 = 2,
        ExFat = 3,
        Ntfs = 4,
        ReFS = 5,
        CsvFs = 6,
        Undefined = Unknown,
        FAT = Fat,
        FAT16 = Fat,
        Fat16 = Fat,
        FAT32 = Fat32,
        NTFS = Ntfs,
        ReFs = ReFS,
        Refs = ReFS
    }
}
