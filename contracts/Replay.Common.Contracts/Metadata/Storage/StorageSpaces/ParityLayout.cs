/*
 * Tells how a parity virtual disk lays out its parity; 0 is Unknown.
 */
namespace Replay.Common.Contracts.Metadata.Storage.StorageSpaces
{
    /// <summary>
    /// MSFT_VirtualDisk.ParityLayout numbers.
    /// </summary>
    public enum ParityLayout : ushort
    {
        Unknown = 0,
        NonRotatedParity = 1,
        RotatedParity = 2
    }
}
