using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidConfiguration;
using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidConfiguration.XmlContracts;
using Replay.Common.Contracts.WmiApi;
using Replay.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SafeFormatter = Replay.Localization.Base.Contracts.SafeFormatter;
using ProvisioningConfiguration = Replay.Common.Contracts.OperatingSystem.Provisioning.ProvisioningConfiguration;
using RaidObjects = Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;

namespace Replay.Common.Implementation.OperatingSystem.Provisioning.RaidConfiguration
{
	/// <summary>
	/// The base implementation of the <see cref="IApplianceModelMetadataService" />.
	/// Stores the <see cref="ServerModelName" />, exposes the <see cref="Logger" />
	/// for logging purposes, and defines abstract methods for retrieving the
	/// respective disk groups and their names according to
	/// the server model metadata.
	/// </summary>
	public abstract class BaseApplianceModelMetadataService : IApplianceModelMetadataService
	{
		#region Member variables

		private readonly Lazy<string> _serviceModelName;
		private readonly IWmiWrapper _wmiWrapper;

		#endregion Member variables

		#region Public properties

		/// <summary>
		/// Gets the model name of the current server (such as DL4000).
		/// </summary>
		public string ServerModelName
		{
			get { return _serviceModelName.Value; }
		}

		#endregion Public properties

		#region Public methods

		/// <summary>
		/// Gets the XML representation of the specified <see cref="DiskGroup" />.
		/// </summary>
		/// <param name="enclosureName">Name of the enclosure which determines
		/// the set of disk groups to use.</param>
		/// <param name="diskGroupName">Name of the disk group (such as "C" or "D").</param>
		public abstract DiskGroup GetDiskGroup(string enclosureName, string diskGroupName);

		/// <summary>
		/// Returns the disk groups we can actually create for the current server configuration.
		/// </summary>
		/// <param name="enclosureName">Name of the enclosure.</param>
		public abstract IEnumerable<DiskGroup> GetDiskGroups(string enclosureName);

		/// <summary>
		/// Returns the disk name for the specified disk group from a predefined
		/// list of disk names for each server model. If the server model
		/// is not hard-coded in the list, returns something meaningful
		/// as the default disk name.
		/// </summary>
		/// <param name="knownRepositoryDisks">The known repository disks.</param>
		/// <param name="diskGroup">XML representation of the application disk group.</param>
		/// <param name="allAvailableDisks">All the disks available on the server
		/// (to check for availability of the default disk name).</param>
		/// <returns>Disk name or null if no matched was found.</returns>
		public abstract string GenerateDefaultRepositoryDiskName(
			ProvisioningConfiguration::ProvisioningRepositoryVolumesCollection knownRepositoryDisks,
			DiskGroup diskGroup,
			IList<RaidObjects::IStorageVolume> allAvailableDisks);

		#endregion Public methods

		#region Constructor and destructor

		/// <summary>
		/// Initializes a new instance of the <see cref="BaseApplianceModelMetadataService"/> class.
		/// </summary>
		/// <param name="wmiWrapperFactory">The WMI wrapper factory.</param>
		protected BaseApplianceModelMetadataService(IWmiWrapperFactory wmiWrapperFactory)
		{
			// GetType() gives the concrete subclass, so log entries carry the derived service's
			// name rather than this base class.
			Logger = LoggerFactory.Instance.GetLogger(GetType());
			// Deferred so the constructor never touches WMI. A missing or unrecognized model
			// surfaces only when ServerModelName is first read.
			_serviceModelName = new Lazy<string>(RetrieveServiceModelName);
			// The wrapper must be assigned before ServerModelName is first read. The constructor
			// does no such read, so this order is enough.
			_wmiWrapper = wmiWrapperFactory.Create(@"\root\cimv2");
		}

		#endregion Constructor and destructor

		#region Protected properties
		/// <summary>
		/// Gets or sets the <see cref="ILogger" />, associates with the
		/// concrete class which creates the logger instance.
		/// </summary>
		protected ILogger Logger { get; private set; }

		#endregion Protected properties

		/// <summary>
		/// Runs once, on first read of ServerModelName. If it throws, Lazy's default mode caches
		/// the exception, so every later read rethrows it and WMI is not queried again.
		/// </summary>
		private string RetrieveServiceModelName()
		{
			// Only the first returned instance is used. Any further instances are ignored.
			var system = _wmiWrapper.ExecuteQuery("SELECT * FROM Win32_ComputerSystemProduct").FirstOrDefault();
			if (system == null)
			{
				throw new ApplianceConfigurationException(OperatingSystemServiceLocalization.RaidConfigSystemProductNotFound);
			}
			// A missing or non-string "Name" value becomes null and is reported as empty below.
			var productModelName = system["Name"] as string;
			if (string.IsNullOrEmpty(productModelName))
			{
				throw new ApplianceConfigurationException(OperatingSystemServiceLocalization.RaidConfigSystemProductEmptyError);
			}

			// match the format DL\d+
			var regex = new Regex(@"DL\d+");
			// Match is unanchored and case-sensitive, so it finds the first "DL" plus digits
			// anywhere in the name. For example, "PowerEdge DL4000 Appliance" yields "DL4000". A
			// lowercase "dl4000" fails.
			var match = regex.Match(productModelName);

			// \d+ needs at least one digit, so a successful match is never empty. The value check
			// is only a second guard.
			if (!match.Success || string.IsNullOrEmpty(match.Value))
			{
				throw new ApplianceConfigurationException(
					SafeFormatter.Format(OperatingSystemServiceLocalization.Culture,
											OperatingSystemServiceLocalization.RaidConfigSystemProductDoesNotMatchError, productModelName));
			}

			Logger.Debug("Found server model: '{0}'", match.Value);

			// Only the matched part is returned, and it becomes the cached ServerModelName.
			return match.Value;
		}
	}
}
