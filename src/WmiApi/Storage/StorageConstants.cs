/*
 * Collects the string names of a WMI storage settings class, its Get and Set method names and one
 * property name.
 */
namespace Replay.Common.Implementation.WmiApi.Storage
{
    internal static class StorageConstants
    {
        public const string StorageSettingClass = "MSFT_StorageSetting";
        public const string GetMethod = "Get";
        public const string SetMethod = "Set";

        public const string NewDiskPolicyProperty = "NewDiskPolicy";
    }
}
