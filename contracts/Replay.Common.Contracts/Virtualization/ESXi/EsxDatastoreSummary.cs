/*
 * Adds to the base id and name only whether the datastore is accessible.
 */
namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// A datastore.
    /// </summary>
    public class EsxDatastoreSummary : EsxObjectBaseSummary
    {
        public bool IsAccessible { get; set; }
    }
}
