/*
 * Disabled, tracked-only or enforced quota, as the numbers 0 to 2.
 */
namespace Replay.Common.Contracts.Metadata.Storage.Quota
{
    /// <summary>
    /// Win32_QuotaSetting.State numbers.
    /// </summary>
    public enum QuotaState
    {
        Disabled = 0,
        Tracked = 1,
        Enforced = 2
    }
}
