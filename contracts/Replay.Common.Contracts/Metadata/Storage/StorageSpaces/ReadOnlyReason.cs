/*
 * Why a pool is read-only. Values 0 to 5 match DetachedReason, but 6 here is StaleConfig, not
 * Timeout.
 */
namespace Replay.Common.Contracts.Metadata.Storage.StorageSpaces
{
    /// <summary>
    /// MSFT_StoragePool.ReadOnlyReason numbers.
    /// </summary>
    public enum ReadOnlyReason : ushort
    {
        Unknown = 0,
        Other = 1,
        None = 2,
        ByPolicy = 3,
        MajorityDisksUnhealthy = 4,
        Incomplete = 5,
        StaleConfig = 6
    }
}
