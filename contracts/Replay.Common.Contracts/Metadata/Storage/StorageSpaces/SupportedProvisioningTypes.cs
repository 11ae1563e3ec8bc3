/*
 * One provisioning type a pool supports; StoragePool holds an array of these, one entry per
 * supported type.
 */
namespace Replay.Common.Contracts.Metadata.Storage.StorageSpaces
{
    /// <summary>
    /// MSFT_StoragePool.SupportedProvisioningTypes numbers.
    /// </summary>
    public enum SupportedProvisioningTypes : ushort
    {
        Unknown = 0,
        Thin = 1,
        Fixed = 2
    }
}
