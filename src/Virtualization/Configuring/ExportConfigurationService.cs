/*
 * Registers CommonExportConfiguration with the base ConfigurableService under the "Exports"
 * namespace, marked backupable, and supplies its default.
 */
namespace Replay.Common.Implementation.Virtualization.Configuring
{
    using Replay.ServiceHost.Contracts.Configuration;
    using Replay.ServiceHost.Implementation.Services;

    public class ExportConfigurationService :
        ConfigurableService<CommonExportConfiguration>, IExportConfigurationService
    {
        public const string ConfigurationNamespaceName = "Exports";

        public ExportConfigurationService(IConfigurationService configurationService)
            : base(configurationService, ConfigurationNamespaceName, isBackupableConfiguration: true)
        {
        }

        protected override void ApplyConfiguration(CommonExportConfiguration oldConfiguration, CommonExportConfiguration newConfiguration)
        {
        }

        /// <summary>
        /// Each call builds a new instance with the class defaults: 15-minute retry and clean-up
        /// timeouts, a 1-minute shutdown clean-up timeout and the free-space check on.
        /// </summary>
        protected override CommonExportConfiguration CreateDefaultConfiguration()
        {
            return new CommonExportConfiguration();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
