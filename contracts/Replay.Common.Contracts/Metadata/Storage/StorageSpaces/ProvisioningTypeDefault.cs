/*
 * A pool's default provisioning, numbered like ProvisioningType but a separate type, so a value
 * must be cast to move between the two.
 */
namespace Replay.Common.Contracts.Metadata.Storage.StorageSpaces
{
    /// <summary>
    /// MSFT_StoragePool.ProvisioningTypeDefault numbers.
    /// </summary>
    public enum ProvisioningTypeDefault : ushort
    {
        Unknown = 0,
        Thin = 1,
        Fixed = 2
    }
}
