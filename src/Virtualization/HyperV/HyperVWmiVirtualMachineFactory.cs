/*
 * Builds the IHyperVWmiVirtualMachine that drives a Hyper-V host, using direct WMI when the
 * address is the local machine and a remote Hyper-V agent otherwise. Both paths check that the
 * vmms service is running, make sure the disk location folder exists, and validate the extended
 * parameters, turning validation errors into HyperVException. The local path also resolves the
 * Hyper-V version and picks the WMI class by version and generation. The remote path swaps a
 * cluster address for the owning node and starts an agent, in its appliance form when asked. The
 * extended parameters object may be updated in place with the detected version.
 */
using System;
using System.IO;
using System.Threading;

using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Implementation.Cluster.FailoverCluster;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Virtualization.Configuring;
using Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent;
using Replay.Common.Implementation.Virtualization.HyperV.Version1;
using Replay.Common.Implementation.Virtualization.HyperV.Version2;
using Replay.Common.Implementation.WmiApi;
using Replay.Common.Implementation.WmiApi.Services;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
	/// <summary>
	/// The hyper-v wmi virtual machine factory.
	/// <see cref="IHyperVWmiVirtualMachineFactory"/>
	/// </summary>
	public class HyperVWmiVirtualMachineFactory : IHyperVWmiVirtualMachineFactory
	{
		/// <summary>
		/// Windows service name of the Hyper-V Virtual Machine Management service, checked by
		/// ValidateServiceState on both paths.
		/// </summary>
		public const string HyperVServiceName = "vmms";
		private readonly IRemoteHyperVAgentFactory _remoteHyperVAgentFactory;
		private readonly IHyperVWmiConnectionFactory _hyperVWmiConnectionFactory;
		private readonly IWindowsFailoverClusterHelperFactory _failoverClusterHelperFactory;
		private readonly IWmiWrapperFactory _wmiWrapperFactory;
		private readonly IExportConfigurationService _exportConfigurationService;

		/// <summary>
		/// Detects the local Hyper-V version and is handed to every locally created WMI machine.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage(
			"Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Will be used later")]
		private readonly IHyperVHelper _hyperVHelper;

		public HyperVWmiVirtualMachineFactory(
			IHyperVWmiConnectionFactory hyperVWmiConnectionFactory, IRemoteHyperVAgentFactory remoteHyperVAgentFactory,
			IHyperVHelper hyperVHelper, IWindowsFailoverClusterHelperFactory failoverClusterHelperFactory,
			IWmiWrapperFactory wmiWrapperFactory, IExportConfigurationService exportConfigurationService)
		{
			_hyperVWmiConnectionFactory = hyperVWmiConnectionFactory;
			_remoteHyperVAgentFactory = remoteHyperVAgentFactory;
			_hyperVHelper = hyperVHelper;
			_failoverClusterHelperFactory = failoverClusterHelperFactory;
			_wmiWrapperFactory = wmiWrapperFactory;
			_exportConfigurationService = exportConfigurationService;
		}

		/// <summary>
		/// Dispatches on whether hyperVServerAddress is the local host; the port and agent version
		/// matter only on the remote path.
		/// </summary>
		public IHyperVWmiVirtualMachine Create(
			string hyperVServerAddress, string userName, string password, string location, uint port, HyperVExtendedParameters extendedParameters,
			Version hyperVAgentVersion, CancellationToken cancellationToken)
		{
			IHyperVWmiVirtualMachine hyperVVm;

			if (NetworkHelper.IsLocalHostStatic(hyperVServerAddress))
			{
				hyperVVm = CreateLocal(
					hyperVServerAddress, userName, password, location,
					extendedParameters, cancellationToken);
			}
			else
			{
				hyperVVm = CreateRemote(
					hyperVServerAddress, userName, password, location,
					port, extendedParameters, hyperVAgentVersion, cancellationToken, false);
			}

			return hyperVVm;
		}

		/// <summary>
		/// Same as Create, except that a remote target gets the appliance variant of the Hyper-V
		/// agent.
		/// </summary>
		public IHyperVWmiVirtualMachine CreateForVirtualAppliance(
			string hyperVServerAddress, string userName, string password, string location, uint port,
			HyperVExtendedParameters extendedParameters, Version hyperVAgentVersion, CancellationToken cancellationToken)
		{
			IHyperVWmiVirtualMachine hyperVVm;

			if (NetworkHelper.IsLocalHostStatic(hyperVServerAddress))
			{
				hyperVVm = CreateLocal(
					hyperVServerAddress, userName, password, location,
					extendedParameters, cancellationToken);
			}
			else
			{
				hyperVVm = CreateRemote(
					hyperVServerAddress, userName, password, location,
					port, extendedParameters, hyperVAgentVersion, cancellationToken, true);
			}

			return hyperVVm;
		}

		private IHyperVWmiVirtualMachine CreateLocal(string hyperVServerAddress, string userName, string password,
			string location, HyperVExtendedParameters extendedParameters, CancellationToken cancellationToken)
		{
			// The host is checked through WMI before anything is created, so a stopped service
			// fails early with HyperVException.
			var wmiServices = new WmiServices(new Wmi(hyperVServerAddress, userName, password, true));

			ValidateServiceState(wmiServices, hyperVServerAddress);

			// create folder if not exists
			if (!Directory.Exists(location))
			{
				// Directory.Exists looks at this machine's file system, which is the host's own on
				// this path; the folder is made through WMI, and the returned job is waited on
				// with the cancellation token.
				uint createFolderJobId = wmiServices.CreateFolder(location, string.Empty);
				wmiServices.WaitProcess(createFolderJobId, cancellationToken);
			}

			if (extendedParameters.HyperVVersion == HyperVVersion.DetectAutomatically)
			{
				// A first detection is done through the helper; the connection factory may refine
				// the result below.
				extendedParameters.HyperVVersion = _hyperVHelper.GetHyperVVersion();
			}

			var hyperVWmiConnection = _hyperVWmiConnectionFactory.Create(
				hyperVServerAddress, userName, password, extendedParameters.HyperVVersion);

			// Version2 and any still undetected value are replaced by the version the connection
			// found; for example, a requested Version2 on a host answering in the v2 namespace
			// becomes Version3.
			if ((extendedParameters.HyperVVersion == HyperVVersion.DetectAutomatically) ||
				(extendedParameters.HyperVVersion == HyperVVersion.Version2))
			{
				extendedParameters.HyperVVersion = hyperVWmiConnection.Version;
			}

			try
			{
				// Validation runs after the version is settled; an InvalidOperationException is
				// logged with the version, generation, VHDX, secure boot and preallocation
				// settings, then rethrown as HyperVException with the same message.
				extendedParameters.Validate();
			}
			catch (InvalidOperationException ex)
			{
				_logger.ErrorException(ex, "Hyper-V extended parameters validation failed. Version {0}, Generation {1}, Use VHDX {2}, Secure boot {3}, Allocate {4}",
					extendedParameters.HyperVVersion, extendedParameters.Generation, extendedParameters.UseVhdx, extendedParameters.SecureBoot, extendedParameters.Preallocate);
				throw new HyperVException(ex.Message);
			}

			IHyperVWmiVirtualMachine hyperVWmiVirtualMachine;
			// Versions 3 and 4 use the v2 WMI classes, with a separate class for generation 2
			// machines; every other version uses the v1 class, which takes only the VHDX flag from
			// the parameters.
			switch (extendedParameters.HyperVVersion)
			{
				case HyperVVersion.Version3:
				case HyperVVersion.Version4:
					hyperVWmiVirtualMachine = extendedParameters.Generation == 2 ? (IHyperVWmiVirtualMachine)
						new HyperVWmi2VirtualMachineGeneration2(hyperVWmiConnection, _hyperVHelper, extendedParameters, cancellationToken) :
						new HyperVWmi2VirtualMachine(hyperVWmiConnection, _hyperVHelper, extendedParameters, cancellationToken);
					break;

				default:
					hyperVWmiVirtualMachine = new HyperVWmiVirtualMachine(hyperVWmiConnection, _hyperVHelper, extendedParameters.UseVhdx, cancellationToken);
					break;
			}

			return hyperVWmiVirtualMachine;
		}

		/// <summary>
		/// Validates the parameters, retargets cluster addresses, creates the folder and checks the
		/// service, then starts a Hyper-V agent on the chosen node.
		/// </summary>
		private IHyperVWmiVirtualMachine CreateRemote(
			string hyperVServerAddress, string userName, string password, string location, uint port,
			HyperVExtendedParameters extendedParameters, Version hyperVAgentVersion, CancellationToken cancellationToken, bool isVirtualAppliance)
		{
			IWindowsFailoverClusterHelper failoverClusterHelper;
			int windowsInstallerTimeoutInSeconds;
			try
			{
				// Validation happens before any remote call and uses the version as supplied,
				// since this path does no version detection.
				extendedParameters.Validate();
			}
			catch (InvalidOperationException ex)
			{
				_logger.ErrorException(ex, "Hyper-V extended parameters validation failed. Version {0}, Generation {1}, Use VHDX {2}, Secure boot {3}, Allocate {4}",
					extendedParameters.HyperVVersion, extendedParameters.Generation, extendedParameters.UseVhdx, extendedParameters.SecureBoot, extendedParameters.Preallocate);
				throw new HyperVException(ex.Message);
			}

			failoverClusterHelper = _failoverClusterHelperFactory.Create(hyperVServerAddress, userName, password, true);
			// For a cluster address the work moves to the node that owns the storage location, and
			// every later step, including the agent, targets that node.
			if (failoverClusterHelper.IsClusterAddress(hyperVServerAddress))
			{
				// use node address is set as storage (configured by 'set-clusterparameter vmstoragepath' in cluster shell)
				hyperVServerAddress = failoverClusterHelper.GetOwnerNodeAddress(location, _wmiWrapperFactory);
			}
			var exportConfiguration = _exportConfigurationService.ReadConfiguration();
			// The retry timeout from the export configuration is converted from minutes to
			// seconds; for example, 5 gives 300.
			windowsInstallerTimeoutInSeconds = (int)exportConfiguration.RetryFailedOperationTimeoutMinutes * 60;

			var wmiServices = new WmiServices(new Wmi(hyperVServerAddress, userName, password, true));

			// The folder is created on every call, without an existence check; Directory.Exists
			// would look at this machine's disks rather than the remote host's.
			uint createFolderJobId = wmiServices.CreateFolder(location, string.Empty);
			wmiServices.WaitProcess(createFolderJobId, cancellationToken);

			ValidateServiceState(wmiServices, hyperVServerAddress);

			// Both agent factory methods share one signature, so the appliance flag only picks
			// which one is called.
			Func<string, string, string, uint, Version, bool, CancellationToken, int, bool, IRemoteHyperVAgent> func =
				isVirtualAppliance ? (Func<string, string, string, uint, Version, bool, CancellationToken, int, bool, IRemoteHyperVAgent>)_remoteHyperVAgentFactory.CreateForAppliance :
				_remoteHyperVAgentFactory.Create;

			var remoteHyperVAgent = func(hyperVServerAddress, userName, password, port, hyperVAgentVersion, extendedParameters.UseRandomFolderForAgent, cancellationToken, windowsInstallerTimeoutInSeconds, extendedParameters.ShutdownRemoteHyperVAgentOnDispose);

			// The remote machine drives the host through the agent, using the final address, which
			// may be the resolved cluster node.
			var hyperVVm = new RemoteHyperVWmiVirtualMachine(remoteHyperVAgent, hyperVServerAddress, extendedParameters, cancellationToken);

			return hyperVVm;
		}

		/// <summary>
		/// The service must exist, be in the Running state and report Started; otherwise the error
		/// is logged and a localized HyperVException naming the host is thrown.
		/// </summary>
		private static void ValidateServiceState(WmiServices wmiServices, string hyperVServerAddress)
		{
			ServiceInfo vmmsService = wmiServices.GetServiceInfo(HyperVServiceName);
			bool isServiceRunning = (vmmsService != null) && (vmmsService.State == State.Running) && vmmsService.Started;
			if (!isServiceRunning)
			{
				_logger.Error("Hyper-V service is stopped on machine {0}", hyperVServerAddress);
				throw new HyperVException(SafeFormatter.Format(
					VirtualizationLocalization.Culture, VirtualizationLocalization.HyperVServiceStopped, hyperVServerAddress));
			}
		}

		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
	}
}
