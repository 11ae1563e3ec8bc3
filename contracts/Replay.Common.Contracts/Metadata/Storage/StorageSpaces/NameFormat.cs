/*
 * Only Unknown (0) and Other (1) are named; any other number passes through as a bare value.
 */
namespace Replay.Common.Contracts.Metadata.Storage.StorageSpaces
{
    /// <summary>
    /// MSFT_StorageNode.NameFormat numbers.
    /// </summary>
    public enum NameFormat : ushort
    {
        Unknown = 0,
        Other = 1
    }
}
