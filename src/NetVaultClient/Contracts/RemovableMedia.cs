/*
 * Describes one piece of removable media by barcode, label, library, type and id. Block size,
 * written data, space and last write time are kept as raw longs, alongside state flags and read
 * and write error counts.
 */
using Newtonsoft.Json;

namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
    public class RemovableMedia
    {
        public string Barcode { get; set; }

        public long BlockSize { get; set; }

        public long DataWritten { get; set; }

        public long SpaceLeft { get; set; }

        public long SpaceUsed { get; set; }

        public string Label { get; set; }

        public long LastWriteTime { get; set; }

        public string LibraryName { get; set; }

        /// <summary>
        /// Pins the serialized name to MediaID.
        /// </summary>
        [JsonProperty("MediaID")]
        public string MediaId { get; set; }

        public string MediaType { get; set; }

        public bool NeedsImport { get; set; }

        public bool NeedsRecovery { get; set; }

        public bool ReadOnly { get; set; }

        public bool Unusable { get; set; }

        public long ReadErrors { get; set; }

        public long WriteErrors { get; set; }
    }
}
