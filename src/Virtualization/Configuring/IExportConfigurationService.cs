namespace Replay.Common.Implementation.Virtualization.Configuring
{
    /// <summary>
    /// The export settings (retry and clean-up timeouts, free-space check).
    /// </summary>
    public interface IExportConfigurationService
    {
        /// <summary>The stored settings, or the defaults when none are stored.</summary>
        CommonExportConfiguration ReadConfiguration();
    }
}
