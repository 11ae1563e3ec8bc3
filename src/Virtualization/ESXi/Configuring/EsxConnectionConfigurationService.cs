using System;
using Replay.Common.Implementation.Utilities;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Common.Implementation.Virtualization.ESXi.Configuring
{
	/// <summary>
	/// Configuration service for interaction with ESX. Contains timeouts info for long actions and for functions with short period.
	/// </summary>
	public class EsxConnectionConfigurationService : ConfigurableService<EsxConnectionConfiguration>, IEsxConnectionConfigurationService
	{
		public const string ConfigurationNamespace = "EsxConnection";

		public EsxConnectionConfigurationService(IConfigurationService configurationService) : base(configurationService, ConfigurationNamespace, true)
		{
		}

		public override void Initialize()
		{
			base.Initialize();

			//	The way we configure timeouts for VimService changed from the previous versions. 
			//	We introduce new configuration properties and we fill them with a default values if they are not present in OR configuration file.
			if (CurrentConfiguration.VimServiceGetInfoTimeout == TimeSpan.Zero || CurrentConfiguration.VimServiceTimeout == TimeSpan.Zero)
			{
				// Works on a clone so CurrentConfiguration is not modified before
				// WriteConfiguration receives the new values.
				EsxConnectionConfiguration configuration = CurrentConfiguration.Clone();
				EsxConnectionConfiguration defaultConfiguration = CreateDefaultConfiguration();
				configuration.VimServiceGetInfoTimeout = defaultConfiguration.VimServiceGetInfoTimeout;
				configuration.VimServiceTimeout = defaultConfiguration.VimServiceTimeout;
				WriteConfiguration(configuration);
			}
		}

		/// <summary>
		/// Empty, so a configuration change triggers no action in this service.
		/// </summary>
		protected override void ApplyConfiguration(EsxConnectionConfiguration oldConfiguration, EsxConnectionConfiguration newConfiguration)
		{
		}

		protected override EsxConnectionConfiguration CreateDefaultConfiguration()
		{
			return new EsxConnectionConfiguration();
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}
	}
}
