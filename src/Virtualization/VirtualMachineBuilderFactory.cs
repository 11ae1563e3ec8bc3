/*
 * Turns a virtual machine location into a builder. Create or Attach obtains the machine from the
 * injected IVirtualMachineFactory, and CreateVirtualMachineBuilder chooses a Linux or Windows
 * builder from the operating system family. The machine is handed to the builder, which then owns
 * its disposal. If choosing or constructing the builder fails, the machine is disposed here and
 * the exception is rethrown. The disk reader, volume reader, disk writer and Win32 dependencies
 * pass through to whichever builder is chosen.
 */
namespace Replay.Common.Implementation.Virtualization
{
    using Configuring;
    using Contracts.Cloud.Credentials;
    using Contracts.Metadata;
    using Contracts.Metadata.System;
    using Contracts.Virtualization;
    using Contracts.Win32Api;
    using Logging;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;

    public class VirtualMachineBuilderFactory : IVirtualMachineBuilderFactory
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly IDiskReader _diskReader;
        private readonly IVolumeReader _volumeReader;
        private readonly IVirtualDiskWriter _virtualDiskWriter;

        private readonly IVirtualMachineFactory _virtualMachineFactory;
        private readonly IExportConfigurationService _exportConfigurationService;
        private readonly IWin32 _win32;

        public VirtualMachineBuilderFactory(IDiskReader diskReader,
            IVolumeReader volumeReader,
            IVirtualDiskWriter virtualDiskWriter,
            IVirtualMachineFactory virtualMachineFactory,
            IWin32 win32,
            IExportConfigurationService exportConfigurationService)
        {
            _diskReader = diskReader;
            _volumeReader = volumeReader;
            _virtualDiskWriter = virtualDiskWriter;
            _virtualMachineFactory = virtualMachineFactory;
            _win32 = win32;
            _exportConfigurationService = exportConfigurationService;
        }

        public IVirtualMachineBuilder Attach(
            CancellationToken cancellationToken,
            IVirtualMachineLocation location,
            VirtualMachineParameters virtualMachineParameters,
            ICommonMetadata agentMetadata,
            CloudCredentials credentials = null)
        {
            // location.Description is read before the factory call, so a null location fails here
            // with NullReferenceException, not inside the machine factory.
            _logger.Debug("Trying to attach to existing VM {0}", location.Description);
            var machine = _virtualMachineFactory.Attach(location, virtualMachineParameters, agentMetadata, credentials, cancellationToken); // do not dispose -- will be disposed in builder
            return CreateVirtualMachineBuilder(machine, agentMetadata, virtualMachineParameters, cancellationToken);
        }

        public IVirtualMachineBuilder Create(
            CancellationToken cancellationToken,
            IVirtualMachineLocation location,
            VirtualMachineParameters virtualMachineParameters,
            ICommonMetadata agentMetadata,
            CloudCredentials credentials = null)
        {
            _logger.Debug("Trying to create new VM {0}", location.Description);
            // Same path as Attach, except that the machine factory is asked to create a new
            // machine instead of opening an existing one.
            var machine = _virtualMachineFactory.Create(location, virtualMachineParameters, agentMetadata, credentials, cancellationToken); // do not dispose -- will be disposed in builder
            return CreateVirtualMachineBuilder(machine, agentMetadata, virtualMachineParameters, cancellationToken);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It's a factory. Will be disposed on a user side")]
        private VirtualMachineBuilderBase CreateVirtualMachineBuilder(IVirtualMachine machine, ICommonMetadata agentMetadata, VirtualMachineParameters virtualMachineParameters, CancellationToken cancellationToken)
        {
            try
            {
                IDisconnectHandler disconnectHandler;
                var vddkApiVM = machine as IVddkApiVirtualMachine;
                if (vddkApiVM != null)
                    disconnectHandler = new Resilience.VddkApiDisconnectHandler(_exportConfigurationService, vddkApiVM, cancellationToken);
                else
                    disconnectHandler = new Resilience.RegularDisconnectHandler(_exportConfigurationService, machine, cancellationToken);

                // The agent's reported OS family wins, and the parameters' OSVersion is used only
                // when the agent reports Unknown. For example, an agent reporting Unknown with
                // parameters giving a Linux family selects the Linux builder.
                var agentOsVersion = agentMetadata.OSVersion;
                if (agentOsVersion == OperatingSystemFamily.Unknown)
                    agentOsVersion = virtualMachineParameters.OSVersion;

                if (agentOsVersion.IsLinux())
                    return new VirtualMachineBuilderLinux(_diskReader,
                        _volumeReader,
                        _virtualDiskWriter,
                        _win32,
                        machine,
                        cancellationToken);
                // Any known non-Linux family gets the Windows builder. Only a family that is still
                // Unknown after the fallback reaches the throw below.
                if (agentOsVersion != OperatingSystemFamily.Unknown)
                    return new VirtualMachineBuilderWindows(_diskReader,
                        _volumeReader,
                        _virtualDiskWriter,
                        _win32,
                        machine,
                        cancellationToken);
                
                throw new InvalidOperationException(VirtualizationLocalization.UnknownOperatingSystem);
            }
            catch
            {
                // Disposes the machine on any failure in this method, including the unknown-OS
                // exception, because no builder has taken ownership of it. The bare throw keeps
                // the original stack trace.
                machine.Dispose();
                throw;
            }
        }
    }
}
