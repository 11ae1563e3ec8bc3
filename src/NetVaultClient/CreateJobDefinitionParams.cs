/*
 * Holds the inputs for creating a job definition as settable properties. It has no logic and
 * performs no validation of its own.
 */
using Replay.Common.Implementation.NetVaultClient.Contracts;

namespace Replay.Common.Implementation.NetVaultClient
{
    class CreateJobDefinitionParams
    {
        public string Name { get; set; }
        public string SelectionSet { get; set; }
        public PluginDescription Plugin { get; set; }
        public string Schedule { get; set; }
        public string TargetSet { get; set; }
        public bool StartImmediately { get; set; }
        public string AdvancedOptionsSet { get; set; }
        public string BackupOptionsSet { get; set; }
        public string TargetClient { get; set; }
        public string SourceSet { get; set; }
        /// <summary>
        /// Because this is nullable, an unset job id stays distinct from an id of 0.
        /// </summary>
        public int? JobId { get; set; }
        public string Method { get; set; }
    }
}
