/*
 * Gathers Exchange Server metadata for this machine by combining local detection (the store
 * service's binary version and running status) with Active Directory reads of the server object,
 * its database copies and mail stores, and any database availability group. Each public Get method
 * first runs DetectExchange and picks credentials, then queries the directory and uses
 * MergeExchangeServerMetadata to carry local platform and service status onto the
 * directory-derived server. Most failures are recorded as ServerError on the returned object
 * rather than thrown. MachineName resolves lazily under a lock and is cached, and every directory
 * query is keyed on it. The Async variants run the synchronous methods on tasks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading.Tasks;
using MsClusTypeLib;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.AD;
using Replay.Common.Implementation.Cluster.FailoverCluster;
using Replay.Common.Implementation.Utilities;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using WCFClientBase;

namespace Replay.Common.Implementation.Metadata.Exchange
{
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Appleared after migration to latest CA")]
	public class ExchangeMetadataService : IExchangeMetadataService
	{
		/// <summary>
		/// Shared by all instances; it is also handed to MetadataPathHelper in the constructor, so
		/// path lookups log through it.
		/// </summary>
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		/// <summary>
		/// Service name pattern used both to find the store service's binary path and to read its
		/// running status in DetectExchange.
		/// </summary>
		private const string ExchangeServicePattern = "MSExchangeIS";
		/// <summary>
		/// LDAP filter for the server object; {0} is filled with MachineName using invariant
		/// culture by both server lookups.
		/// </summary>
		private const string ActiveDirectoryExchangeServerQuery = "(&(objectCategory=msExchExchangeServer)(cn={0}))";
		/// <summary>
		/// LDAP filter for database copy objects whose cn equals the name passed to GetMailStores;
		/// the parents of those copies are the databases read afterwards.
		/// </summary>
		private const string ActiveDirectoryMailStoreQuery = "(&(objectCategory=msExchMDBCopy)(objectClass=msExchMDBCopy)(cn={0}))";
		/// <summary>
		/// The legacy filters carry no placeholder; they are applied through FindChildObjects
		/// beneath a parent distinguished name.
		/// </summary>
		private const string ActiveDirectoryLegacyStorageGroupQuery = "(objectCategory=msExchStorageGroup)";
		private const string ActiveDirectoryLegacyMailStoreQuery = "(&(objectClass=msExchMDB)(!objectClass=msExchPrivateMDBPolicy))";

		/// <summary>
		/// Labels passed, together with PathType, to each GetVolumeNameByFileName call alongside
		/// the path being resolved.
		/// </summary>
		private const string MailstoreLogType = "mailstore log";
		private const string MailstoreExchangeType = "mailstore exchange";
		private const string MailstoreSystemType = "mailstore system";
		private const string MailStoreExchangeDatabaseType = "mailstore exchange database";
		private const string InstallType = "install";
		private const string DataType = "data";
		private const string LegacyStorageGroupLogFileType = "legacy storage group log file";
		private const string LegacyStorageGroupSystemType = "legacy storage group system";

		/// <summary>
		/// Matched with case-sensitive Contains against objectClass values in GetMailStoreType;
		/// Public is tested before Private for each value.
		/// </summary>
		private const string PublicTypePattern = "Public";
		private const string PrivateTypePattern = "Private";

		private const string PathType = "Exchange";

		private readonly IWin32 _win32;
		private readonly IVirtualExchangeServerHelper _virtualServerHelper;
		private readonly IActiveDirectoryFactory _activeDirectoryFactory;
		/// <summary>
		/// Guards _machineName and the cluster lookup in MachineName, so concurrent async calls
		/// resolve and cache the name once.
		/// </summary>
		private readonly object _lockMachineName;

		private readonly MetadataPathHelper _metadataPathHelper;
		/// <summary>
		/// Reassigned on every TryOpenDefaultCluster call and set to null when opening fails; it is
		/// only used from the MachineName getter, under its lock.
		/// </summary>
		private MsClusTypeLib.Cluster _cluster;

		/// <summary>
		/// Empty or whitespace means not yet resolved; MachineName fills it on first use and reuses
		/// it afterwards.
		/// </summary>
		private string _machineName;

		/// <summary>
		/// Passes a null machine name and an empty user name and password to the helper factory,
		/// leaving MachineName to resolve the name lazily.
		/// </summary>
		public ExchangeMetadataService
			(
				IWin32 win32
				, IVirtualExchangeServerHelperFactory virtualServerHelperFactory
				, IActiveDirectoryFactory activeDirectoryFactory
			)
			: this
				(
				win32
				, virtualServerHelperFactory
				, activeDirectoryFactory
				, null
				, string.Empty
				, string.Empty
				)
		{
			// empty
		}

		public ExchangeMetadataService
			(
				IWin32 win32
				, IVirtualExchangeServerHelperFactory virtualServerHelperFactory
				, IActiveDirectoryFactory activeDirectoryFactory
				, string machineName
				, string userName
				, string password
			)
		{
			_win32 = win32;
			_machineName = machineName;
			// The helper is built once with these arguments and is later asked for the box-cluster
			// virtual instance name.
			_virtualServerHelper = virtualServerHelperFactory.Create(machineName, userName, password);
			_lockMachineName = new object();
			_activeDirectoryFactory = activeDirectoryFactory;
			_metadataPathHelper = new MetadataPathHelper(_win32, _logger);
		}

		/// <summary>
		/// Resolution order is: an explicit name; then, on a box cluster with a running cluster
		/// service, the helper's virtual instance name; then a cluster resource group tagged as an
		/// Exchange virtual server; and finally Environment.MachineName. The first non-blank value
		/// is cached in _machineName, so later calls skip the cluster queries.
		/// </summary>
		private string MachineName
		{
			get
			{
				lock (_lockMachineName)
				{
					if (!string.IsNullOrWhiteSpace(_machineName))
					{
						return _machineName;
					}

					if (WmiWindowsFailoverClusterHelper.IsClusterServiceInstalled())
					{
						var version = WmiWindowsFailoverClusterHelper.GetClusterVersion(null);
						// A box cluster whose service is stopped, or whose helper returns blank,
						// still falls through to the resource-group lookup below.
						if (version == ClusterType.BoxCluster)
						{
							if (WmiWindowsFailoverClusterHelper.IsClusterServiceRunning())
							{
								var virtualName = _virtualServerHelper.GetExchangeSingleVirtualInstanceName();
								if (!string.IsNullOrWhiteSpace(virtualName))
								{
									_machineName = virtualName;
									return virtualName;
								}
							}
						}

						// Reached whenever a cluster service is installed, including non-box
						// versions; a null or blank result leaves the local computer name as the
						// fallback.
						var clusterName = GetExchangeSingleVirtualInstanceName();
						if (!string.IsNullOrWhiteSpace(clusterName))
						{
							_machineName = clusterName;
							return clusterName;
						}
					}

					// Used when neither an explicit nor a cluster name was found, and cached like
					// the others.
					_machineName = Environment.MachineName;
					return _machineName;
				}
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I want all.")]
		public ExchangeMetadata GetExchangeMetadata(MetadataCredentials metadataCredentials)
		{
			_logger.Trace("Getting Exchange metadata");

			// DetectExchange runs before the credentials check, so even without credentials the
			// caller still receives the locally detected install state along with the error.
			var credentials = SelectCredentials(metadataCredentials);
			var metadata = DetectExchange();
			if (credentials == null)
			{
				var message = MetadataLocalization.EmptyCredentials;
				metadata.ErrorDetails = new ServerError(new ArgumentException(message));
				return metadata;
			}

			if (!metadata.IsExchangeInstalled)
			{
				return metadata;
			}

			_logger.Trace("Exchange server detected.");

			try
			{
				// The private overload queries the directory by MachineName and attaches mail
				// stores. Null here means no server object matched or its version was filtered
				// out.
				var exchangeServer = GetExchangeMetadata(credentials);
				if (exchangeServer != null)
				{
					// Replaces the locally detected server with the directory one, while keeping
					// the local platform and service status.
					MergeExchangeServerMetadata(metadata, exchangeServer);
				}
				else
				{
					// Note the placeholder order: {1} is the user name and {0} the machine name,
					// so the message reads user@machine.
					_logger.Warn("Failed to get Active Directory Exchange metadata for {1}@{0}.", MachineName, credentials.UserName);
				}
			}
			catch (Exception exception)
			{
				_logger.DebugException(exception, "Failed to retrieve information from Active Directory.");
				// The local detection already in metadata is kept; only ErrorDetails records the
				// failure.
				metadata.ErrorDetails = new ServerError(exception);
			}
			return metadata;
		}

		public Task<ExchangeMetadata> GetExchangeMetadataAsync(MetadataCredentials metadataCredentials)
		{
			// Runs the synchronous method on a task started from Task.Factory and applies
			// IgnoreExceptions to that task.
			return Task.Factory.StartNew(() => GetExchangeMetadata(metadataCredentials)).IgnoreExceptions();
		}

		/// <summary>
		/// A lighter check than GetExchangeMetadata: there is no directory search, only local
		/// detection plus a credential validation when Exchange is installed.
		/// </summary>
		public ExchangeMetadata GetExchangeSummaryMetadata(MetadataCredentials metadataCredentials)
		{
			var credentials = SelectCredentials(metadataCredentials);
			var metadata = DetectExchange();

			if (credentials == null)
			{
				var message = MetadataLocalization.MissingCredentialsForExchangeServer;
				metadata.ErrorDetails = new ServerError(new ArgumentException(message));
				return metadata;
			}

			if (metadata.IsExchangeInstalled)
			{
				// ValidateCredentials returns null when the credentials are accepted, so on
				// success this leaves ErrorDetails null.
				metadata.ErrorDetails = ValidateCredentials(credentials);
			}

			return metadata;
		}

		public Task<ExchangeMetadata> GetExchangeSummaryMetadataAsync(MetadataCredentials metadataCredentials)
		{
			return Task.Factory.StartNew(() => GetExchangeSummaryMetadata(metadataCredentials)).IgnoreExceptions();
		}

		/// <summary>
		/// Returns cluster-level metadata. For a database availability group member it returns the
		/// group with its member servers; for other clustered servers, the server itself; for a
		/// non-clustered server, only the local detection.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Metadata must never throws")]
		public ExchangeMetadata GetExchangeCluster(MetadataCredentials metadataCredentials)
		{
			_logger.Trace("Getting Exchange metadata");

			var credentials = SelectCredentials(metadataCredentials);
			var metadata = DetectExchange();

			if (credentials == null)
			{
				var message = MetadataLocalization.EmptyCredentials;
				metadata.ErrorDetails = new ServerError(new ArgumentException(message));
				return metadata;
			}

			if (!metadata.IsExchangeInstalled)
			{
				return metadata;
			}

			try
			{
				var exchangeServer = GetExchangeMetadata(credentials);

				// DagLink must be non-blank as well as the type being set, because
				// GetDatabaseAvailabilityGroupInternal reads the group object at that link.
				if (exchangeServer != null && exchangeServer.ClusterType == ExchangeClusterType.DatabaseAvailabilityGroupMember
					&& !string.IsNullOrWhiteSpace(exchangeServer.DagLink))
				{
					// Errors while reading the group are stored on the returned group's
					// ErrorDetails rather than thrown, so a partly filled group can still be
					// merged.
					var databaseAvailabilityGroup = GetDatabaseAvailabilityGroupInternal(credentials, exchangeServer);
					if (databaseAvailabilityGroup != null)
					{
						MergeExchangeServerMetadata(metadata, databaseAvailabilityGroup);
					}
				}
				else if (exchangeServer.ClusterType != ExchangeClusterType.None)
				{
					MergeExchangeServerMetadata(metadata, exchangeServer);
				}
			}
			catch (Exception exception)
			{
				_logger.DebugException(exception, "Failed to retrieve information from Active Directory.");
				metadata.ErrorDetails = new ServerError(exception);
			}

			return metadata;
		}

		public Task<ExchangeMetadata> GetExchangeClusterAsync(MetadataCredentials metadataCredentials)
		{
			return Task.Factory.StartNew(() => GetExchangeCluster(metadataCredentials)).IgnoreExceptions();
		}

		/// <summary>
		/// Reads only the server object by MachineName, without the access probe, version filter or
		/// mail stores that the private GetExchangeMetadata adds.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Correct catch all exceptions as ServerError")]
		public ExchangeMetadata GetExchangeClusterSummaryMetadata(MetadataCredentials credentials)
		{
			_logger.Trace("Getting Exchange summary metadata");

			var exchangeCredentials = SelectCredentials(credentials);
			var metadata = DetectExchange();

			if (exchangeCredentials == null)
			{
				var message = MetadataLocalization.EmptyCredentials;
				metadata.ErrorDetails = new ServerError(new ArgumentException(message));
				return metadata;
			}

			if (!metadata.IsExchangeInstalled)
			{
				return metadata;
			}

			try
			{
				var filter = string.Format(CultureInfo.InvariantCulture, ActiveDirectoryExchangeServerQuery, MachineName);
				var adsi = _activeDirectoryFactory.Create();
				adsi.SetCredentials(exchangeCredentials.UserName, exchangeCredentials.PasswordDecrypted);
				ExchangeServer exchangeServer = null;
				// Each match overwrites exchangeServer, so with several matches the last one is
				// kept. GetExchangeServer throws for an unrecognised serialNumber, which lands in
				// the catch below.
				adsi.FindObjects(filter, searchResult => { exchangeServer = GetExchangeServer(searchResult); });
				if (exchangeServer == null)
				{
					// Thrown only to reach the catch, which turns a missing server object into
					// ErrorDetails.
					throw new InvalidOperationException("Non-null exchange server object expected");
				}
				MergeExchangeServerMetadata(metadata, exchangeServer);
			}
			catch (Exception exception)
			{
				_logger.DebugException(exception, "Failed to retrieve information from Active Directory.");
				metadata.ErrorDetails = new ServerError(exception);
			}

			return metadata;
		}

		public Task<ExchangeMetadata> GetExchangeClusterSummaryMetadataAsync(MetadataCredentials credentials)
		{
			return Task.Factory.StartNew(() => GetExchangeClusterSummaryMetadata(credentials)).IgnoreExceptions();
		}

		/// <summary>
		/// Detects a local installation by finding the store service binary, reading its file
		/// version, and accepting 2010, 2013, 2016 or 2019. A missing service path returns an empty
		/// result with IsExchangeInstalled left at its default.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all.")]
		public ExchangeMetadata DetectExchange()
		{
			var metadata = new ExchangeMetadata();
			try
			{
				var path = _win32.GetServicePathByName(ExchangeServicePattern);

				if (string.IsNullOrEmpty(path))
				{
					return metadata;
				}

				var version = _win32.GetVersionInfo(path);

				var exchangeVersion = DetectExchangeVersion(version);
				metadata.IsExchangeInstalled = exchangeVersion == ExchangeServerVersion.Version2010 ||
					exchangeVersion == ExchangeServerVersion.Version2013 ||
					exchangeVersion == ExchangeServerVersion.Version2016 ||
					exchangeVersion == ExchangeServerVersion.Version2019;

				if (!metadata.IsExchangeInstalled)
				{
					return metadata;
				}

				metadata.ExchangeServer = new ExchangeServer
				{
					Version = exchangeVersion,
					IsServiceRunning = _win32.GetServiceStatusByName(ExchangeServicePattern) == ServiceControllerStatus.Running
				};
				// The platform is set to a fixed value rather than read from the binary.
				metadata.ExchangeServer.Platform = PeFilePlatform.IntelAmd;

				// Both checks are ExchangeMetadata properties evaluated against the server just
				// filled in. If either fails, a fresh object is returned, discarding the version
				// and status.
				if (!metadata.IsSupportedVersion || !metadata.IsSupportedPlatform)
				{
					return new ExchangeMetadata();
				}

				// The install path is the folder holding the service binary: a path ending in
				// \Bin\store.exe gives its \Bin folder. The helper sets both the raw and the
				// display form through the two callbacks.
				_metadataPathHelper.SetDisplayPathByPathName(Path.GetDirectoryName(path), x => metadata.ExchangeServer.InstallPath = x,
					y => metadata.ExchangeServer.DisplayInstallPath = y);
				metadata.ExchangeServer.InstallVolume = _metadataPathHelper.GetVolumeNameByFileName(metadata.ExchangeServer.InstallPath, InstallType, PathType);
			}
			catch (Exception exception)
			{
				_logger.DebugException(exception, "Failed to detect exchange.");
				metadata.ErrorDetails = new ServerError(exception);
			}
			return metadata;
		}



		/// <summary>
		/// Returns null when no server object matches or the server has no group link. A failure
		/// before the group read yields an empty group carrying ErrorDetails; failures inside the
		/// read are already captured by GetDatabaseAvailabilityGroupInternal.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all.")]
		public ExchangeDatabaseAvailabilityGroup GetDatabaseAvailabilityGroup(MetadataCredentials metadataCredentials)
		{
			var cluster = new ExchangeDatabaseAvailabilityGroup();
			try
			{
				var credentials = SelectCredentials(metadataCredentials);
				var exchangeServer = GetExchangeMetadata(credentials);

				if (exchangeServer == null || string.IsNullOrWhiteSpace(exchangeServer.DagLink))
				{
					return null;
				}

				cluster = GetDatabaseAvailabilityGroupInternal(credentials, exchangeServer);
			}
			catch (Exception exception)
			{
				_logger.DebugException(exception, "Failed to get exchange cluster metadata from active directory.");
				cluster.ErrorDetails = new ServerError(exception);
			}

			return cluster;
		}

		/// <summary>
		/// Maps the msExchClusterStorageType value: 1 gives MailStoreDatabase, 2 gives
		/// MailStoreController, and any other number, including 0 or a negative, gives None.
		/// </summary>
		public static ExchangeClusterType GetExchangeClusterType(int value)
		{
			switch (value)
			{
				case 1:
					return ExchangeClusterType.MailStoreDatabase;
				case 2:
					return ExchangeClusterType.MailStoreController;
				default:
					return ExchangeClusterType.None;
			}
		}

		/// <summary>
		/// Reads the group object at extendedMetadata.DagLink, then follows its
		/// msExchMDBAvailabilityGroupBL values to load each member server with its mail stores. The
		/// group's Version comes from the passed server, not from each member. Any exception inside
		/// the try stops the walk and is recorded on the returned group, which keeps the members
		/// added before it.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all.")]
		public ExchangeDatabaseAvailabilityGroup GetDatabaseAvailabilityGroupInternal
			(
				BaseCredentials baseCredentials
			, ExchangeServer extendedMetadata
			)
		{
			var path = extendedMetadata.DagLink;
			var cluster = new ExchangeDatabaseAvailabilityGroup();
			try
			{
				// One directory session with these credentials serves the group read and every
				// nested member and mail store lookup.
				IActiveDirectory adsi = _activeDirectoryFactory.Create();
				adsi.SetCredentials(baseCredentials.UserName, baseCredentials.PasswordDecrypted);
				adsi.GetObject
					(path, properties =>
					{
						cluster.ClusterType = ExchangeClusterType.DatabaseAvailabilityGroupMember;
						cluster.Version = extendedMetadata.Version;
						cluster.CommonName = properties.GetString("cn");
						cluster.ObjectGuid = properties.GetGuid("objectGUID");
						cluster.DistinguishedName = properties.GetString("distinguishedName");
						cluster.FileShareWitness = properties.GetString("msExchFileShareWitness");
						cluster.FileShareWitnessDirectory = properties.GetString("msExchFileShareWitnessDirectory");
						cluster.DisplayName = properties.GetString("msExchMDBAvailabilityGroupName");

						if (properties.Contains("msExchMDBAvailabilityGroupBL"))
						{
							var exchangeServers = properties["msExchMDBAvailabilityGroupBL"];
							foreach (var exchangeServer in exchangeServers)
							{
								// ToInvariantString will not cause encoding issue
								// ReSharper disable RedundantToStringCall
								adsi.GetObject
									(exchangeServer.ToInvariantString(), exchangeProps =>
									{
										//  ReSharper restore RedundantToStringCall
										var exchange = GetExchangeServer(exchangeProps);
										// A member's mail stores are filtered by the member's cn,
										// and ownership is compared against the member's
										// distinguished name.
										exchange.MailStores = GetMailStores(adsi, exchange.DistinguishedName, exchange.CommonName);
										cluster.ExchangeServers.Add(exchange);
									});
							}
						}
					});
			}
			catch (Exception exception)
			{
				_logger.DebugException(exception, "Failed to get exchange cluster metadata from active directory.");
				cluster.ErrorDetails = new ServerError(exception);
			}
			return cluster;
		}

		/// <summary>
		/// Looks up the server object whose cn equals MachineName, probes access to its
		/// configuration, and loads mail stores only for supported versions.
		/// </summary>
		private ExchangeServer GetExchangeMetadata(BaseCredentials exchangeCredentials)
		{
			ExchangeServer exchangeServer = null;
			var filter = string.Format(CultureInfo.InvariantCulture, ActiveDirectoryExchangeServerQuery, MachineName);
			IActiveDirectory adsi = _activeDirectoryFactory.Create();
			adsi.SetCredentials(exchangeCredentials.UserName, exchangeCredentials.PasswordDecrypted);
			adsi.FindObjects(filter, searchResult =>
				{
					exchangeServer = GetExchangeServer(searchResult);

					// A non-null error means access was refused. The server is then returned with
					// this error set and no mail stores read.
					exchangeServer.MetadataError = TryReadExchangeDatabaseConfiguration(adsi, exchangeServer);
					if (exchangeServer.MetadataError != null)
					{
						return;
					}
					// The negated test passes exactly for Version2010, Version2013, Version2016
					// and Version2019. Any other version sets the server to null, so the caller
					// gets null.
					if (!(exchangeServer.Version != ExchangeServerVersion.Version2010 &&
								exchangeServer.Version != ExchangeServerVersion.Version2013 &&
								exchangeServer.Version != ExchangeServerVersion.Version2016) ||
							exchangeServer.Version == ExchangeServerVersion.Version2019)
					{
						// Copies are matched by MachineName, while ownership is compared against
						// this server's distinguished name.
						exchangeServer.MailStores = GetMailStores(adsi, exchangeServer.DistinguishedName, MachineName);
					}
					else
					{
						exchangeServer = null;
					}
				});

			// If no directory object matched, or the version was filtered out, null is returned.
			// When several objects match, the last one read wins.
			return exchangeServer;
		}

		/// <summary>
		/// The parent lookup is only a probe, and its result is discarded. Returns null when the
		/// read succeeds, or a ServerError wrapping UnauthorizedAccessException when the COM
		/// error's extended code is 8333. Any other directory COM error is rethrown to the caller.
		/// </summary>
		private static ServerError TryReadExchangeDatabaseConfiguration(IActiveDirectory adsi, ExchangeServer exchangeServer)
		{
			try
			{
				adsi.GetParentDistinguishedName(exchangeServer.DistinguishedName);
			}
			catch (DirectoryServicesCOMException exception)
			{
				if (exception.ExtendedError == 8333)
				{
					// try to get mail stores is async operation, so we need to copy message field, because MetadataLocalization.Reset() method can clear previosly filled string...
					var errorText = SafeFormatter.Format(
						MetadataLocalization.Culture,
						MetadataLocalization.UnableToGetMetadataAboutMailbox,
						exchangeServer.DisplayName);

					return new ServerError(new UnauthorizedAccessException(errorText));
				}
				throw;
			}
			return null;
		}

		/// <summary>
		/// Returns null when the directory accepts the user name and password, an
		/// ArgumentException-based error when it rejects them, and the caught exception wrapped as
		/// ServerError when validation itself fails.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all.")]
		private ServerError ValidateCredentials(BaseCredentials credentials)
		{
			ServerError error = null;
			try
			{
				var adsi = _activeDirectoryFactory.Create();
				if (!adsi.ValidateCredentials(credentials.UserName, credentials.PasswordDecrypted))
				{
					var message = MetadataLocalization.InvalidUserNameOrPassword;
					error = new ServerError(new ArgumentException(message));
				}
			}
			catch (Exception exception)
			{
				_logger.DebugException(exception, "Failed to validate exchange credentials.");
				error = new ServerError(exception);
			}
			return error;
		}

		/// <summary>
		/// Builds a number from the file version and casts it to ExchangeServerVersion only when
		/// the enum defines that number. For example, 15.1 gives 15*10+1 = 151, 15.0 gives 15, and
		/// 14.3 gives 14; a number the enum lacks gives Unknown.
		/// </summary>
		private static ExchangeServerVersion DetectExchangeVersion(Version version)
		{
			int versionValue;

			// This method assumes that all major versions will have the same minor version field
			//  all versions of Exchange appear to confirm to this

			// The standard build numbers as stored in good old active directory are not the same as the product versions
			if (version.Major == 15 && version.Minor != 0)
			{
				versionValue = version.Major * 10 + version.Minor;
				// product version align with existing versions from AD
			}
			else
			{
				versionValue = version.Major;
				// previous pattern matches directly
			}

			if (Enum.IsDefined(typeof(ExchangeServerVersion), versionValue))
			{
				return (ExchangeServerVersion)versionValue;
			}

			return ExchangeServerVersion.Unknown;
		}

		/// <summary>
		/// Runs in two phases. The search collects the parent distinguished name of every database
		/// copy named cn, and only after the search completes is each parent database read and
		/// converted. A database with no matching copy is not returned, and duplicate parents are
		/// not removed.
		/// </summary>
		[SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "objectClass", Justification = "Not a typo")]
		private MailStoreCollection GetMailStores(IActiveDirectory adsi, string parentDnPath, string cn)
		{
			var mailStores = new MailStoreCollection();

			var filter = string.Format(CultureInfo.InvariantCulture, ActiveDirectoryMailStoreQuery, cn);

			var mailStoreCollectionPath = new List<string>();
			adsi.FindObjects(filter, searchResult =>
				{
					var mailStorePath = adsi.GetParentDistinguishedName(searchResult.GetString("distinguishedName"));
					mailStoreCollectionPath.Add(mailStorePath);
				});

			foreach (var mailStorePath in mailStoreCollectionPath)
			{
				adsi.GetObject(mailStorePath, properties =>
					{
						var mailStore = GetMailStore(properties, parentDnPath);
						mailStores.Add(mailStore);
					});
			}

			return mailStores;
		}

		/// <summary>
		/// Fills a MailStore from a database object: raw and display paths for the logs, database
		/// file and system files, the volume of each, ownership, DAG name, and public or private
		/// type.
		/// </summary>
		private MailStore GetMailStore(QueryResult propertyCollection, string parentDnPath)
		{
			var mailStore = new MailStore
			{
				CommonName = propertyCollection.GetString("cn"),
				DistinguishedName = propertyCollection.GetString("distinguishedName"),
				LogPrefix = propertyCollection.GetString("msExchESEParamBaseName"),
				Name = propertyCollection.GetString("name"),
				ObjectGuid = propertyCollection.GetGuid("objectGUID")
			};

			_metadataPathHelper.SetDisplayPathByPathName(propertyCollection.GetString("msExchESEParamLogFilePath"),
				x => mailStore.LogFilePath = x, y => mailStore.DisplayLogFilePath = y);

			_metadataPathHelper.SetDisplayPathByPathName(propertyCollection.GetString("msExchEDBFile"),
				x => mailStore.ExchangeDatabasePath = x, y => mailStore.DisplayExchangeDatabasePath = y);

			_metadataPathHelper.SetDisplayPathByPathName(propertyCollection.GetString("msExchESEParamSystemPath"),
				x => mailStore.SystemPath = x, y => mailStore.DisplaySystemPath = y);

			mailStore.LogVolume = _metadataPathHelper.GetVolumeNameByFileName(mailStore.LogFilePath, MailstoreLogType, PathType);
			mailStore.ExchangeDatabaseVolume = _metadataPathHelper.GetVolumeNameByFileName(mailStore.ExchangeDatabasePath, MailstoreExchangeType, PathType);
			mailStore.SystemVolume = _metadataPathHelper.GetVolumeNameByFileName(mailStore.SystemPath, MailstoreSystemType, PathType);

			if (propertyCollection.Contains("msExchOwningServer"))
			{
				var server = propertyCollection.GetString("msExchOwningServer");
				// Uses ordinal string equality, so a differently cased distinguished name counts
				// as not owned. IsOwner stays at its default when the attribute is absent.
				mailStore.IsOwner = server == parentDnPath;
			}

			if (propertyCollection.Contains("msExchMasterServerOrAvailabilityGroup"))
			{
				var masterServerOrAvailabilityGroup = propertyCollection.GetString("msExchMasterServerOrAvailabilityGroup");

				if (!string.IsNullOrWhiteSpace(masterServerOrAvailabilityGroup))
				{
					// Every "CN=" is removed and the text before the first comma is kept; for
					// example "CN=DAG1,CN=Database Availability Groups,..." becomes "DAG1".
					masterServerOrAvailabilityGroup = masterServerOrAvailabilityGroup.Replace("CN=", string.Empty);
					var number = masterServerOrAvailabilityGroup.IndexOf(',');
					mailStore.DagName = masterServerOrAvailabilityGroup.Substring(0, number);
				}
			}
			mailStore.MailStoreType = GetMailStoreType(propertyCollection["objectClass"]);

			return mailStore;
		}

		/// <summary>
		/// Searches storage group objects below parentDnPath, keeps only those whose distinguished
		/// name contains CN=InformationStore, and loads each group's mail stores.
		/// </summary>
		private LegacyStorageGroupCollection GetLegacyStorageGroups(IActiveDirectory adsi, string parentDnPath)
		{
			var legacyStorageGroups = new LegacyStorageGroupCollection();
			adsi.FindChildObjects(parentDnPath, ActiveDirectoryLegacyStorageGroupQuery, searchResult =>
				{
					var distinguishedName = searchResult.GetString("distinguishedName");
					if (distinguishedName.Contains("CN=InformationStore"))
					{
						var legacyStorageGroup = GetLegacyStorageGroup(adsi, searchResult);
						legacyStorageGroup.MailStores = GetLegacyMailStores(adsi, legacyStorageGroup.DistinguishedName);
						legacyStorageGroups.Add(legacyStorageGroup);
					}
				});

			return legacyStorageGroups;
		}

		/// <summary>
		/// Reads the database objects directly beneath parentDnPath that match the legacy filter,
		/// resolving each database file path, its display form and its volume, plus the store type.
		/// </summary>
		private LegacyMailStoreCollection GetLegacyMailStores(IActiveDirectory adsi, string parentDnPath)
		{
			var mailStores = new LegacyMailStoreCollection();
			adsi.FindChildObjects(parentDnPath, ActiveDirectoryLegacyMailStoreQuery, searchResult =>
				{
					var mailStore = new LegacyMailStore
					{
						CommonName = searchResult.GetString("cn"),
						DistinguishedName = searchResult.GetString("distinguishedName"),
						Name = searchResult.GetString("name"),
						ObjectGuid = searchResult.GetGuid("objectGUID")
					};

					_metadataPathHelper.SetDisplayPathByPathName(searchResult.GetString("msExchEDBFile"),
						x => mailStore.ExchangeDatabasePath = x, y => mailStore.DisplayExchangeDatabasePath = y);

					mailStore.ExchangeDatabaseVolume = _metadataPathHelper.GetVolumeNameByFileName(mailStore.ExchangeDatabasePath, MailStoreExchangeDatabaseType, PathType);
					mailStore.MailStoreType = GetMailStoreType(searchResult["objectClass"]);
					mailStores.Add(mailStore);
				});
			return mailStores;
		}

		/// <summary>
		/// Returns the type from the first objectClass value containing Public or Private,
		/// comparing each value's invariant string form. An empty sequence or no match gives
		/// Unknown.
		/// </summary>
		private static MailStoreType GetMailStoreType(IEnumerable objectClass)
		{
			foreach (var value in objectClass)
			{
				// ToInvariantString will not cause encoding issue
				// ReSharper disable RedundantToStringCall
				var filter = value.ToInvariantString();
				//  ReSharper restore RedundantToStringCall
				if (filter.Contains(PublicTypePattern))
				{
					return MailStoreType.Public;
				}
				if (filter.Contains(PrivateTypePattern))
				{
					return MailStoreType.Private;
				}
			}
			return MailStoreType.Unknown;
		}

		/// <summary>
		/// Maps a directory server object to ExchangeServer, with paths and volumes resolved
		/// through the path helper. The version comes from the serialNumber text, and the cluster
		/// type from the storage type and group link.
		/// </summary>
		private ExchangeServer GetExchangeServer(QueryResult searchResult)
		{
			var exchangeServer = new ExchangeServer
			{
				CommonName = searchResult.GetString("cn"),
				DisplayName = searchResult.GetString("adminDisplayName"),
				DistinguishedName = searchResult.GetString("distinguishedName"),
				ObjectGuid = searchResult.GetGuid("objectGUID"),
				SerialNumber = searchResult.GetString("serialNumber")
			};

			_metadataPathHelper.SetDisplayPathByPathName(searchResult.GetString("msExchInstallPath"),
				x => exchangeServer.InstallPath = x, y => exchangeServer.DisplayInstallPath = y);

			_metadataPathHelper.SetDisplayPathByPathName(searchResult.GetString("msExchDataPath"),
				x => exchangeServer.DataPath = x, y => exchangeServer.DisplayDataPath = y);

			exchangeServer.InstallVolume = _metadataPathHelper.GetVolumeNameByFileName(exchangeServer.InstallPath, InstallType, PathType);
			exchangeServer.DataVolume = _metadataPathHelper.GetVolumeNameByFileName(exchangeServer.DataPath, DataType, PathType);

			// The standard build numbers as stored in active directory are wrong in many cases
			//  because they only reflect the major version and build numbers
			if (exchangeServer.SerialNumber.StartsWith("Version 6.5", StringComparison.Ordinal))
			{
				exchangeServer.Version = ExchangeServerVersion.Version2003;
			}
			else if (exchangeServer.SerialNumber.StartsWith("Version 8.", StringComparison.Ordinal))
			{
				exchangeServer.Version = ExchangeServerVersion.Version2007;
			}
			else if (exchangeServer.SerialNumber.StartsWith("Version 14.", StringComparison.Ordinal))
			{
				exchangeServer.Version = ExchangeServerVersion.Version2010;
			}
			else if (exchangeServer.SerialNumber.StartsWith("Version 15.0", StringComparison.Ordinal))
			{
				exchangeServer.Version = ExchangeServerVersion.Version2013;
			}
			else if (exchangeServer.SerialNumber.StartsWith("Version 15.1", StringComparison.Ordinal))
			{
				// Prefixes are tested in order with ordinal comparison; a serial beginning
				// "Version 15.1" lands here and gives Version2016.
				exchangeServer.Version = ExchangeServerVersion.Version2016;
			}
			else if (exchangeServer.SerialNumber.StartsWith("Version 15.2", StringComparison.Ordinal))
			{
				exchangeServer.Version = ExchangeServerVersion.Version2019;
			}
			else
			{
				// Any other serial, including an empty one, throws; the callers' catch blocks turn
				// this into ErrorDetails.
				throw new UnknownExchangeVersionException(exchangeServer.SerialNumber);
			}

			// msExchClusterStorageType: 1 | for classic CCR 2 | for SCC
			if (searchResult.Contains("msExchClusterStorageType"))
			{
				exchangeServer.ClusterType = GetExchangeClusterType(searchResult.GetInt("msExchClusterStorageType"));
			}

			// Checked after the storage type, so a non-blank group link overrides any type set
			// from msExchClusterStorageType.
			if (searchResult.Contains("msExchMDBAvailabilityGroupLink"))
			{
				exchangeServer.DagLink = searchResult.GetString("msExchMDBAvailabilityGroupLink");
				if (!string.IsNullOrWhiteSpace(exchangeServer.DagLink))
				{
					exchangeServer.ClusterType = ExchangeClusterType.DatabaseAvailabilityGroupMember;
				}
			}

			return exchangeServer;
		}

		/// <summary>
		/// Maps a legacy storage group result: it reads the restore flag only when present,
		/// resolves the log and system paths and volumes, and loads the group's mail stores.
		/// </summary>
		private LegacyStorageGroup GetLegacyStorageGroup(IActiveDirectory adsi, QueryResult searchResult)
		{
			var legacyStorageGroup = new LegacyStorageGroup
			{
				CommonName = searchResult.GetString("cn"),
				DistinguishedName = searchResult.GetString("distinguishedName"),
				LogPrefix = searchResult.GetString("msExchESEParamBaseName"),
				Name = searchResult.GetString("name"),
				ObjectGuid = searchResult.GetGuid("objectGUID")
			};

			if (searchResult.Contains("msExchRestore"))
			{
				legacyStorageGroup.IsRestoreGroup = searchResult.GetBoolean("msExchRestore");
			}

			_metadataPathHelper.SetDisplayPathByPathName(searchResult.GetString("msExchESEParamLogFilePath"),
				x => legacyStorageGroup.LogFilePath = x, y => legacyStorageGroup.DisplayLogFilePath = y);

			_metadataPathHelper.SetDisplayPathByPathName(searchResult.GetString("msExchESEParamSystemPath"),
				x => legacyStorageGroup.SystemPath = x, y => legacyStorageGroup.DisplaySystemPath = y);

			legacyStorageGroup.LogVolume = _metadataPathHelper.GetVolumeNameByFileName(legacyStorageGroup.LogFilePath, LegacyStorageGroupLogFileType, PathType);
			legacyStorageGroup.SystemVolume = _metadataPathHelper.GetVolumeNameByFileName(legacyStorageGroup.SystemPath, LegacyStorageGroupSystemType, PathType);

			legacyStorageGroup.MailStores = GetLegacyMailStores(adsi, legacyStorageGroup.DistinguishedName);

			return legacyStorageGroup;
		}

		/// <summary>
		/// Prefers the Exchange-specific credentials and falls back to the default ones. A null
		/// argument, or no Exchange credentials with null defaults, gives null, which the callers
		/// report as missing credentials.
		/// </summary>
		private static BaseCredentials SelectCredentials(MetadataCredentials metadataCredentials)
		{
			if (metadataCredentials == null)
			{
				return null;
			}

			if (metadataCredentials.ExchangeCredentials != null)
			{
				return metadataCredentials.ExchangeCredentials;
			}

			return metadataCredentials.DefaultCredentials;
		}

		/// <summary>
		/// Opens the cluster afresh and returns the name of the Exchange virtual server group. With
		/// several such groups it logs a warning and picks the first; with none it logs and returns
		/// null; when no cluster opens it returns null.
		/// </summary>
		private string GetExchangeSingleVirtualInstanceName()
		{
			TryOpenDefaultCluster();
			if (_cluster == null)
			{
				return null;
			}

			var virtualInstances = GetExchangeVirtualInstances();
			// ReSharper disable once PossibleNullReferenceException
			if (virtualInstances.Any())
			{
				if (virtualInstances.Count != 1)
				{
					_logger.Warn("{0} Exchange Virtual Servers detected which is unsupported. '{1}' server selected.",
						virtualInstances.Count, virtualInstances.First());
				}
			}
			else
			{
				_logger.Warn("Exchange Virtual Server has not been found on Exchange CCR Cluster '{0}'.", _cluster.Name);
				return null;
			}

			return virtualInstances.First();
		}

		/// <summary>
		/// A COM failure while creating or opening the cluster leaves _cluster null, which
		/// GetExchangeSingleVirtualInstanceName treats as no cluster; other exception types
		/// propagate.
		/// </summary>
		private void TryOpenDefaultCluster()
		{
			try
			{
				_cluster = new MsClusTypeLib.Cluster();
				_cluster.Open(string.Empty);
				_logger.Trace("Exchange CCR Cluster '{0}' opened.", _cluster.Name);
			}

			catch (COMException comException)
			{
				_cluster = null;
				_logger.TraceException(comException, "Exchange CCR Cluster is not found.");
			}
		}

		/// <summary>
		/// Selects resource groups having a common property AntiAffinityClassNames whose value text
		/// contains "Exchange Virtual Server", and returns their names in enumeration order.
		/// </summary>
		private List<string> GetExchangeVirtualInstances()
		{
			var virtualInstances = _cluster.ResourceGroups
				.Cast<ClusResGroup>()
				.Where(
					resGroup => resGroup.CommonProperties.OfType<ClusProperty>()
					.Any(x => x.Name == "AntiAffinityClassNames" && x.Value.ToString().Contains("Exchange Virtual Server")))
					.Select(resGroup => resGroup.Name).ToList();

			return virtualInstances;
		}

		/// <summary>
		/// Copies the locally detected platform and service status onto the directory-derived
		/// server, then makes that server the result's server. Callers reach this only after
		/// DetectExchange reported Exchange installed, by which point it has filled
		/// metadata.ExchangeServer.
		/// </summary>
		private static void MergeExchangeServerMetadata
			(ExchangeMetadata metadata, ExchangeServer exchangeServer)
		{
			exchangeServer.Platform = metadata.ExchangeServer.Platform;
			exchangeServer.IsServiceRunning = metadata.ExchangeServer.IsServiceRunning;
			metadata.ExchangeServer = exchangeServer;
		}
	}
}
