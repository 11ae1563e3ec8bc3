/*
 * Thin or fixed allocation of a virtual disk, with 0 as Unknown.
 */
namespace Replay.Common.Contracts.Metadata.Storage.StorageSpaces
{
    /// <summary>
    /// MSFT_VirtualDisk.ProvisioningType numbers.
    /// </summary>
    public enum ProvisioningType : ushort
    {
        Unknown = 0,
        Thin = 1,
        Fixed = 2
    }
}
