using Replay.Common.Contracts.Virtualization.VSphereApi;

namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// A host: its connection state and product version.
    /// </summary>
    public class EsxHostSystemSummary : EsxObjectBaseSummary
    {
        public EsxHostSystemConnectionState ConnectionState { get; set; }

        public System.Version ProductVersion { get; set; }

        public bool IsSupportedVersion { get; set; }
    }
}
