/*
 * Describes a supported ESX product line: its minimum version and build name, plus a display name.
 */
namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    public class EsxServerVersionInfo
    {
        public EsxServerProductLine ProductLine { get; set; }
        public System.Version MinSupportedVersion { get; set; }
        public string MinSupportedBuildName { get; set; }
        public string DisplayName { get; set; }
    }
}
