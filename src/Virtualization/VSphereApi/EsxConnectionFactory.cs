/*
 * Builds `IEsxConnection` instances after checking the VIM service factory and service reference
 * name. Each new `EsxConnection` gets the shutdown cancellation token from the services container
 * supplied at construction.
 */
using System;
using Replay.Common.Implementation.Virtualization.ESXi.Configuring;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    public class EsxConnectionFactory : IEsxConnectionFactory
    {
        private readonly IServicesContainer _servicesContainer;

        public EsxConnectionFactory(IServicesContainer servicesContainer)
        {
            _servicesContainer = servicesContainer;
        }

        public IEsxConnection Create(IVimServiceFactory vimServiceFactory, string svcRefName,
            EsxConnectionConfiguration esxConnectionConfiguration)
        {
            if (vimServiceFactory == null)
            {
                throw new ArgumentNullException(nameof(vimServiceFactory));
            }
            if (svcRefName == null)
            {
                throw new ArgumentNullException(nameof(svcRefName));
            }
            // The token is read from the container on every call rather than cached at
            // construction; the configuration argument is passed through without a null check.
            return new EsxConnection(vimServiceFactory, svcRefName, _servicesContainer.ShutdownCancellationToken, esxConnectionConfiguration);
        }
    }
}
