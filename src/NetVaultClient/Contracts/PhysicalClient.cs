/*
 * Describes a client machine by contact address, description, accessibility, server flag, name,
 * version and status string.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
    public class PhysicalClient
    {
        public string ContactAddress { get; set; }

        public string Description { get; set; }

        public bool IsAccessible { get; set; }

        /// <summary>
        /// The wire name is IsNVBUServer, and the attribute keeps that casing. The suppression only
        /// silences the spelling rule for Nvbu.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Nvbu",
            Justification = "It's correct name")]
        [JsonProperty("IsNVBUServer")]
        public bool IsNvbuServer { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// As above, this binds to the wire name NVBUVersion.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Nvbu",
            Justification = "It's correct name")]
        [JsonProperty("NVBUVersion")]
        public string NvbuVersion { get; set; }

        public string Status { get; set; }
    }
}
