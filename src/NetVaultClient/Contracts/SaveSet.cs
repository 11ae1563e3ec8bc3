/*
 * Describes a save set by id, name, size, time and selection set, with archive and incremental
 * flags. It also carries backup, job, plugin and session details and the media it is on, each
 * bound to a lowercase JSON name.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
    public class SaveSet
    {
        [JsonProperty("savesetid")]
        public long Id { get; set; }

        [JsonProperty("savesetname")]
        public string Name { get; set; }

        /// <summary>
        /// Unsigned 64-bit, so sizes above long.MaxValue still fit.
        /// </summary>
        [JsonProperty("savesetsize")]
        public ulong Size { get; set; }

        /// <summary>
        /// Kept as the raw string sent, unlike BackupTime, which is a long.
        /// </summary>
        [JsonProperty("savesettime")]
        public string Time { get; set; }

        [JsonProperty("selectionsetname")]
        public string SelectionSetName { get; set; }

        [JsonProperty("archive")]
        public bool Archive { get; set; }

        [JsonProperty("incremental")]
        public bool Incremental { get; set; }

        [JsonProperty("backupid")]
        public string BackupId { get; set; }

        [JsonProperty("backuptime")]
        public long BackupTime { get; set; }

        [JsonProperty("jobid")]
        public long JobId { get; set; }

        [JsonProperty("jobinstance")]
        public long JobInstance { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("plugin")]
        public string PluginName { get; set; }

        [JsonProperty("pluginid")]
        public long PluginId { get; set; }

        /// <summary>
        /// Media entries are plain strings; the list stays null if the field is absent.
        /// </summary>
        [JsonProperty("media")]
        public IEnumerable<string> Media { get; set; }

        [JsonProperty("sessionid")]
        public string SessionId { get; set; }
    }
}
