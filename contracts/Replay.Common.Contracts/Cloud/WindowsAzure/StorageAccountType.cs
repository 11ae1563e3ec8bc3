/*
 * A storage account's redundancy and tier; None, the zero value, names no type.
 */
namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    public enum StorageAccountType
    {
        None,
        StandardLocallyRedundant,
        StandardGeoRedundant,
        StandardReadAccessGeoRedundant,
        StandardZoneRedundant,
        PremiumLocallyRedundant
    }
}
