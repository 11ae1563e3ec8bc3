/*
 * Says why a virtual disk is detached as a 16-bit number. None is 2 and Unknown is 0, so zero does
 * not mean "no reason".
 */
namespace Replay.Common.Contracts.Metadata.Storage.StorageSpaces
{
    /// <summary>
    /// MSFT_VirtualDisk.DetachedReason numbers.
    /// </summary>
    public enum DetachedReason : ushort
    {
        Unknown = 0,
        Other = 1,
        None = 2,
        ByPolicy = 3,
        MajorityDisksUnhealthy = 4,
        Incomplete = 5,
        Timeout = 6
    }
}
