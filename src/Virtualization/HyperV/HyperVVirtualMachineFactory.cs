/*
 * Builds an IVirtualMachine for a Hyper-V host by first getting a low-level WMI virtual machine
 * from IHyperVWmiVirtualMachineFactory, then configuring it and wrapping it in
 * HyperVVirtualMachine together with the VHD disk factory and the agent metadata. Create and
 * Attach follow the same path. Each trims the disk location and gets or creates and attaches the
 * WMI machine, retrying on successive ports when the agent version check fails. Each then applies
 * CPU, RAM and asset tag and, only for a newly created machine, inserts integration services and
 * network adapters. On failure, Create deletes and disposes the WMI machine, while Attach only
 * disposes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.Implementation.Utilities.Exceptions;
using Replay.Common.Implementation.Virtualization.Vhd;
using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
	/// <summary>
	/// The factory for creating the instance of the <see cref="IVirtualMachine"/> for hyper-v virtual machines.
	/// <seealso cref="IVirtualMachineFactory"/>
	/// </summary>
	public class HyperVVirtualMachineFactory : IHyperVVirtualMachineFactory
	{
		/// <summary>
		/// Upper bound for the retry port in GetOrCreateWmiVmAndAttachInternal; UInt16.MaxValue is
		/// 65535, the largest TCP port number.
		/// </summary>
		private const int MaxPortNumber = UInt16.MaxValue;

		/// <summary>
		/// Supplies the WMI-level machine, either direct local WMI or backed by a remote Hyper-V
		/// agent, that every Create and Attach call configures and then hands to
		/// HyperVVirtualMachine.
		/// </summary>
		private readonly IHyperVWmiVirtualMachineFactory _hyperVWmiVirtualMachineFactory;
		/// <summary>
		/// Not used by this class itself; it is passed through to every HyperVVirtualMachine built
		/// here.
		/// </summary>
		private readonly IVhdVirtualDiskFactory _vhdVirtualDiskFactory;

		/// <summary>
		/// Initializes a new instance of the <see cref="HyperVVirtualMachineFactory"/> class.
		/// </summary>
		/// <param name="hyperVWmiVirtualMachineFactory">The hyper-v wmi virtual machine factory.</param>
		/// <param name="vhdVirtualDiskFactory">The VHD virtual disk factory.</param>
		public HyperVVirtualMachineFactory(IHyperVWmiVirtualMachineFactory hyperVWmiVirtualMachineFactory, IVhdVirtualDiskFactory vhdVirtualDiskFactory)
		{
			_hyperVWmiVirtualMachineFactory = hyperVWmiVirtualMachineFactory;
			_vhdVirtualDiskFactory = vhdVirtualDiskFactory;
		}

		/// <summary>
		/// VirtualDisksLocation is rewritten on the caller's location object, so the caller keeps
		/// the trimmed path afterwards; for example @"D:\VMs\" becomes @"D:\VMs".
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Virtual machine should be disposed anyway")]
		public IVirtualMachine Create(
			IHyperVVirtualMachineLocation hyperVVirtualMachineLocation, VirtualMachineParameters virtualMachineParameters, ICommonMetadata commonAgentMetadata,
			Version desiredHyperVAgentVersion, CancellationToken cancellationToken)
		{
			// trim separator characters to prevent exceptions like 'System.Management.ManagementException'
			hyperVVirtualMachineLocation.VirtualDisksLocation = hyperVVirtualMachineLocation.VirtualDisksLocation.
				TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

			// Declared outside the try so the catch block can tear down whatever was obtained; it
			// stays null if GetOrCreateWmiVmAndAttachInternal throws, because that method disposes
			// its own partial machine.
			IHyperVWmiVirtualMachine hyperVWmiVirtualMachine = null;

			try
			{
				bool newlyCreated;
				hyperVWmiVirtualMachine = GetOrCreateWmiVmAndAttachInternal(
					hyperVVirtualMachineLocation, virtualMachineParameters, desiredHyperVAgentVersion, out newlyCreated, cancellationToken);

				SetupWmiVirtualMachine(virtualMachineParameters, hyperVWmiVirtualMachine);
				// Additional parameters are applied only when InitializeAndAttach reported a new
				// machine, so an existing machine gets no integration services ISO and no network
				// adapters from this call.
				if (newlyCreated)
				{
					SetWmiVirtualMachineAdditionalParameters(virtualMachineParameters, hyperVWmiVirtualMachine);
				}

				// The cast needs the concrete HyperVVirtualMachineLocation; any other
				// IHyperVVirtualMachineLocation throws InvalidCastException, which the catch block
				// below handles like any other failure.
				var hyperVVirtualMachine = new HyperVVirtualMachine(
					(HyperVVirtualMachineLocation)hyperVVirtualMachineLocation, virtualMachineParameters, _vhdVirtualDiskFactory,
					hyperVWmiVirtualMachine, commonAgentMetadata);

				return hyperVVirtualMachine;
			}
			catch
			{
				if (hyperVWmiVirtualMachine != null)
				{
					try
					{
						// Delete(true) removes the half-built machine; any error from it is
						// swallowed so that the Dispose below and the rethrow of the original
						// exception still run.
						hyperVWmiVirtualMachine.Delete(true);
					}
					catch
					{
					}

					hyperVWmiVirtualMachine.Dispose();
				}
				// A bare throw keeps the original exception and its stack trace for the caller.
				throw;
			}
		}

		/// <summary>
		/// Same steps as Create; on failure the WMI machine is only disposed and no Delete call is
		/// made.
		/// </summary>
		public IVirtualMachine Attach(
			IHyperVVirtualMachineLocation hyperVVirtualMachineLocation, VirtualMachineParameters virtualMachineParameters, ICommonMetadata commonAgentMetadata,
			Version desiredHyperVAgentVersion, CancellationToken cancellationToken)
		{
			// trim separator characters to prevent exceptions like 'System.Management.ManagementException'
			hyperVVirtualMachineLocation.VirtualDisksLocation = hyperVVirtualMachineLocation.VirtualDisksLocation.
				TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

			IHyperVWmiVirtualMachine hyperVWmiVirtualMachine = null;

			try
			{
				bool newlyCreated;
				hyperVWmiVirtualMachine = GetOrCreateWmiVmAndAttachInternal(
					hyperVVirtualMachineLocation, virtualMachineParameters, desiredHyperVAgentVersion, out newlyCreated, cancellationToken);

				SetupWmiVirtualMachine(virtualMachineParameters, hyperVWmiVirtualMachine);
				if (newlyCreated)
				{
					SetWmiVirtualMachineAdditionalParameters(virtualMachineParameters, hyperVWmiVirtualMachine);
				}

				var hyperVVirtualMachine = new HyperVVirtualMachine(
					(HyperVVirtualMachineLocation)hyperVVirtualMachineLocation, virtualMachineParameters, _vhdVirtualDiskFactory,
					hyperVWmiVirtualMachine, commonAgentMetadata);

				return hyperVVirtualMachine;
			}
			catch
			{
				if (hyperVWmiVirtualMachine != null)
				{
					hyperVWmiVirtualMachine.Dispose();
				}
				throw;
			}
		}

		/// <summary>
		/// Loops until InitializeAndAttach succeeds. An InvalidHyperVAgentVersionException moves on
		/// to the next port and tries again, while any other exception disposes the current WMI
		/// machine and propagates. newlyCreated carries InitializeAndAttach's result and stays
		/// false until it succeeds.
		/// </summary>
		private IHyperVWmiVirtualMachine GetOrCreateWmiVmAndAttachInternal(
			IHyperVVirtualMachineLocation hyperVVirtualMachineLocation, VirtualMachineParameters virtualMachineParameters, Version desiredHyperVAgentVersion, out bool newlyCreated, CancellationToken cancellationToken)
		{
			// The location's Port is never written back, so the caller does not see which port
			// finally worked.
			uint port = hyperVVirtualMachineLocation.Port; // port could change in case of error, so create copy
			IHyperVWmiVirtualMachine hyperVWmiVirtualMachine = null;

			newlyCreated = false;
			bool initialized = false;
			while (!initialized)
			{
				try
				{
					// A fresh WMI machine is requested on every pass, so each attempt uses the
					// current port value.
					hyperVWmiVirtualMachine = _hyperVWmiVirtualMachineFactory.Create(
						hyperVVirtualMachineLocation.HyperVServerAddress, hyperVVirtualMachineLocation.UserName, hyperVVirtualMachineLocation.Password,
						hyperVVirtualMachineLocation.VirtualDisksLocation, port, hyperVVirtualMachineLocation.ExtendedParameters, desiredHyperVAgentVersion, cancellationToken);

					// hyper-v export does not have configuration file that contains information about default firmware type
					// so we need to extract it from export configuration file this export is not exists, just leave also in this case
					if (hyperVVirtualMachineLocation.UseVirtualMachineConfigurationFiles && !virtualMachineParameters.ConfigurationFiles.IsNullOrEmpty())
					{
						// Configuration files are used only when the location asks for them and
						// the parameters actually carry some; the snapshot type travels with them
						// in the configuration object.
						var virtualMachineConfiguration = new HyperVVirtualMachineConfiguration { SnapshotsType = hyperVVirtualMachineLocation.SnapshotsType };
						virtualMachineConfiguration.ConfigurationFiles.AddRange(virtualMachineParameters.ConfigurationFiles);
						newlyCreated = hyperVWmiVirtualMachine.InitializeAndAttach(
							hyperVVirtualMachineLocation.Name,
							hyperVVirtualMachineLocation.Description,
							hyperVVirtualMachineLocation.VirtualDisksLocation,
							virtualMachineConfiguration);
					}
					else
					{
						newlyCreated = hyperVWmiVirtualMachine.InitializeAndAttach(
							hyperVVirtualMachineLocation.Name, hyperVVirtualMachineLocation.Description, hyperVVirtualMachineLocation.VirtualDisksLocation);
					}
					initialized = true;
				}
				catch (InvalidHyperVAgentVersionException)
				{
					// Once port exceeds 65535 the version exception is rethrown instead of
					// retried; for example, a start port of 65535 fails, is advanced to 65536, and
					// the failure at 65536 ends the loop.
					if (port > MaxPortNumber)
					{
						throw;
					}
					// The increment sits inside the logging call's arguments, which are evaluated
					// whether or not warnings are written; without this line the loop would retry
					// the same port forever.
					_logger.Warn("Looks like the {0} port is already used. Trying to use another port {1}", port, ++port);
				}
				catch (Exception)
				{
					// dispose VM in case of error
					if (hyperVWmiVirtualMachine != null)
					{
						hyperVWmiVirtualMachine.Dispose();
					}
					throw;
				}
			}

			return hyperVWmiVirtualMachine;
		}

		/// <summary>
		/// Applies CPU, RAM and asset tag to every machine, new or reused. The total core count is
		/// capped at the host's limit for the guest OS family: 2 processors with 4 cores each ask
		/// for 8, and a limit of 4 reduces that to 4.
		/// </summary>
		private static void SetupWmiVirtualMachine(VirtualMachineParameters virtualMachineParameters, IHyperVWmiVirtualMachine wmiVirtualMachine)
		{
			int coresCount = virtualMachineParameters.CoresPerProcessor * virtualMachineParameters.ProcessorCount;
			int maximalProcessorCount = wmiVirtualMachine.GetMaximumProcessorCount(virtualMachineParameters.OperatingSystemFamily);
			if (coresCount > maximalProcessorCount)
			{
				_logger.Warn("Source machine has more CPU cores ('{0}') than allowed ('{1}'). Will use maximal allowed value", coresCount, maximalProcessorCount);
				coresCount = maximalProcessorCount;
			}
			wmiVirtualMachine.SetProcessorCount((ushort)coresCount);
			wmiVirtualMachine.SetRamMegabytes(virtualMachineParameters.RamMegabytes);

			// A null or empty asset tag means SetAssetTag is not called at all.
			if (!string.IsNullOrEmpty(virtualMachineParameters.AssetTag))
			{
				wmiVirtualMachine.SetAssetTag(virtualMachineParameters.AssetTag);
			}
		}

		/// <summary>
		/// Runs only for newly created machines. A failure to insert the integration services ISO
		/// is logged and ignored, but errors while adding network adapters are not caught and reach
		/// the caller.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's OK")]
		private static void SetWmiVirtualMachineAdditionalParameters(VirtualMachineParameters virtualMachineParameters, IHyperVWmiVirtualMachine wmiVirtualMachine)
		{
			try
			{
				//usually attaching Integration Service ISO image is quick and simple operation that almost never throws WMI exceptions
				wmiVirtualMachine.InsertIntegrationServices();
			}
			catch (Exception ex)
			{
				_logger.WarnException(ex, "Unable to attach integration services ISO image to exported virtual machine '{0}'", wmiVirtualMachine.VirtualMachineLocation);
			}

			// A null adapter list adds at most one adapter, on the first virtual network the host
			// reports, whenever EthernetAdapterCount is non-zero; for example, a count of 3 with
			// networks A and B adds a single adapter on A.
			if (virtualMachineParameters.NetworkAdapters == null)
			{
				// add virtual network adapter(s)
				if (virtualMachineParameters.EthernetAdapterCount != 0)
				{
					List<string> existingVirtualNetworks = wmiVirtualMachine.GetAvailableVirtualNetworks().ToList();

					_logger.Debug("The following virtual networks are available on Hyper-V server:\n'{0}'\nWill use the first one", string.Join("\n", existingVirtualNetworks));

					//need to add Virtual network adapter
					string connectionName = existingVirtualNetworks.FirstOrDefault();
					if (connectionName != null)
					{
						wmiVirtualMachine.AddNetworkAdapter(connectionName);
					}
					else
					{
						_logger.Warn("No virtual networks are available on Hyper-V server; virtual machine will have no Ethernet adapters.");
					}
				}
			}
			else
			{
				// An explicit but empty list adds no adapters, unlike the null case above.
				if (virtualMachineParameters.NetworkAdapters.Any())
				{
					List<string> existingVirtualNetworks = wmiVirtualMachine.GetAvailableVirtualNetworks().ToList();

					_logger.Debug(
						"The following virtual networks are available on Hyper-V server:\n'{0}'\nTry use all of the following:\n'{1}'",
						string.Join("\n", existingVirtualNetworks), string.Join("\n", virtualMachineParameters.NetworkAdapters.Select(x => x?.AdapterType)));

					foreach (NetworkAdapter networkAdapter in virtualMachineParameters.NetworkAdapters)
					{
						// Entries that are null or have a blank connection name still produce an
						// adapter named with a single space, while entries naming a network the
						// host lacks produce none.
						if ((networkAdapter == null) || string.IsNullOrWhiteSpace(networkAdapter.ConnectionName))
						{
							wmiVirtualMachine.AddNetworkAdapter(" "); // empty value will cause an exception
						}
						else
						{
							if (!existingVirtualNetworks.Contains(networkAdapter.ConnectionName))
							{
								// there is no virtual network like that, the adapter is skipped
								_logger.Warn("Requested virtual network '{0}' is not available on Hyper-V server", networkAdapter.ConnectionName);
							}
							else
							{
								wmiVirtualMachine.AddNetworkAdapter(networkAdapter.ConnectionName);
							}
						}
					}
				}
				else
				{
					// no network adapters were specified for this virtual machine
					_logger.Debug("No virtual adapters were specified for this virtual machine.");
				}
			}
		}

		/// <summary>
		/// A single static logger shared by all instances and used by the static helpers as well as
		/// the retry loop.
		/// </summary>
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
	}
}
