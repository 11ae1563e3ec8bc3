/*
 * Whether the pool retires physical disks that go missing: automatically, always or never, with 0
 * as Unknown.
 */
namespace Replay.Common.Contracts.Metadata.Storage.StorageSpaces
{
    /// <summary>
    /// MSFT_StoragePool.RetireMissingPhysicalDisks numbers.
    /// </summary>
    public enum RetireMissingPhysicalDisks : ushort
    {
        Unknown = 0,
        Auto = 1,
        Always = 2,
        Never = 3
    }
}
