/*
 * Holds one enclosure's identity, its place in the chain, its raw capacity and its drive slots, as
 * read at one moment.
 */
using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata
{
    /// <summary>
    /// An enclosure and its drive slots, as read at one moment.
    /// </summary>
    public class EnclosureSummary
    {
        public EnclosureSummary()
        {
            // Created once here so that DriveSlotsSummary is never null; it is get-only, so slots
            // are added to it, not assigned.
            DriveSlotsSummary = new Collection<DriveSlotSummary>();
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string ControllerId { get; set; }
        public string FirmwareVersion { get; set; }
        public int PositionInChain { get; set; }
        public string ServiceTag { get; set; }
        public ulong TotalRawCapacity { get; set; }
        public Collection<DriveSlotSummary> DriveSlotsSummary { get; }
    }
}
