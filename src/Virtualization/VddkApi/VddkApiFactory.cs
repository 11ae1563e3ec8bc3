/*
 * Builds VDDK API proxies. The factory keeps the configuration, certificate, client,
 * process-runner and status-writer services given to its constructor. Each Create call passes
 * them, with a cancellation token, into a new VddkApiProxy. The only logic is the choice of token:
 * a caller that passes no token still gets a proxy that is cancelled when the service host shuts
 * down.
 */
using Replay.Common.Client;
using Replay.Common.Contracts.Utilities.ProcessRunner;
using Replay.Common.Contracts.Utilities.StatusWriter;
using Replay.Common.Contracts.Virtualization.VddkApi;
using Replay.Common.VddkApi.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Certificates;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;
using System.Security.Permissions;
using System.Threading;

namespace Replay.Common.Implementation.Virtualization.VddkApi
{
    public class VddkApiFactory : IVddkApiFactory
    {
        private readonly IConfigurationService _config;
        private readonly ICertificateService _certificateService;
        private readonly ICommonClientFactory _commonClientFactory;
        private readonly IProcessRunnerFactory _processRunnerFactory;
        private readonly IStatusWriterFactory _statusWriterFactory;
        private readonly IServicesContainer _servicesContainer;

        public VddkApiFactory(IConfigurationService config, 
            ICertificateService certificateService, 
            ICommonClientFactory commonClientFactory,
            IProcessRunnerFactory processRunnerFactory,
            IStatusWriterFactory statusWriterFactory,
            IServicesContainer servicesContainer)
        {
            _config = config;
            _certificateService = certificateService;
            _commonClientFactory = commonClientFactory;
            _processRunnerFactory = processRunnerFactory;
            _statusWriterFactory = statusWriterFactory;
            _servicesContainer = servicesContainer;
        }

        // Implementation of IVddkApiFactory
        public IVddkApi Create(CancellationToken cancellationToken)
        {
            // CancellationToken.None can never be cancelled, so it is replaced by the host's
            // shutdown token. Any other token the caller supplies is used as given and is not
            // linked to shutdown.
            cancellationToken = cancellationToken == CancellationToken.None ? _servicesContainer.ShutdownCancellationToken : cancellationToken;
            return new VddkApiProxy(_config, _certificateService, _commonClientFactory, _processRunnerFactory, _statusWriterFactory, cancellationToken);
        }
    }
}
