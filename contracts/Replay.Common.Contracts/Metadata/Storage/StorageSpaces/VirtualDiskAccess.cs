/*
 * A virtual disk's access mode. ReadWrite (3) equals Readable | Writeable numerically, though the
 * enum has no Flags attribute.
 */
namespace Replay.Common.Contracts.Metadata.Storage.StorageSpaces
{
    /// <summary>
    /// MSFT_VirtualDisk.Access numbers.
    /// </summary>
    public enum VirtualDiskAccess : ushort
    {
        Unknown = 0,
        Readable = 1,
        Writeable = 2,
        ReadWrite = 3,
        WriteOnce = 4
    }
}
