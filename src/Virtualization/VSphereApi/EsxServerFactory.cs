/*
 * Builds EsxServer instances from dependencies that are injected once, through the constructor.
 * Each Create call makes a new server with its own fresh EsxObjectsStorage. The VIM service
 * factory, both connection factories and the configuration service are shared by every server this
 * factory creates. The shutdown cancellation token is read from the services container at the
 * moment Create is called.
 */
using Replay.Common.Implementation.Virtualization.ESXi.Configuring;
using Replay.ServiceHost.Contracts.Services;
using System;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    public class EsxServerFactory : IEsxServerFactory
    {
        private readonly IVimServiceFactory _vimServiceFactory;
        private readonly IEsxConnectionFactory _esxConnectionFactory;
        private readonly IServicesContainer _servicesContainer;
        private readonly IPbmConnectionFactory _pbmConnectionFactory;
        private readonly IEsxConnectionConfigurationService _configurationService;

        public EsxServerFactory(
            IVimServiceFactory vimServiceFactory,
            IEsxConnectionFactory esxConnectionFactory,
            IServicesContainer servicesContainer,
            IPbmConnectionFactory pbmConnectionFactory,
            IEsxConnectionConfigurationService configurationService)
        {
            _vimServiceFactory = vimServiceFactory;
            _esxConnectionFactory = esxConnectionFactory;
            _servicesContainer = servicesContainer;
            _pbmConnectionFactory = pbmConnectionFactory;
            _configurationService = configurationService;
        }

        /// <summary>
        /// If agentMetadataUpdatePeriod is omitted, it is TimeSpan.Zero, and that value is passed
        /// unchanged to EsxServer.
        /// </summary>
        public IEsxServerInternal Create(TimeSpan agentMetadataUpdatePeriod = default(TimeSpan))
        {
            return new EsxServer(_vimServiceFactory, _esxConnectionFactory, new EsxObjectsStorage(), _servicesContainer.ShutdownCancellationToken, _pbmConnectionFactory, _configurationService, agentMetadataUpdatePeriod);
        }
    }
}
