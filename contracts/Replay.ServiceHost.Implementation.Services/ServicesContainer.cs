using System;
using System.Collections.Generic;
using Replay.Common.Ioc;

namespace Replay.ServiceHost.Implementation.Services
{
    /// <summary>
    /// The host's services: each registered service is resolved from the IoC container and
    /// initialized when the container starts, in the order registered.
    /// </summary>
    public class ServicesContainer
    {
        private readonly IContainer _container;
        private readonly List<Func<BaseService>> _services = new List<Func<BaseService>>();

        public ServicesContainer(IContainer container)
        {
            _container = container;
        }

        /// <summary>
        /// Adds <typeparamref name="T"/>, as the IoC container resolves it, to the services Start
        /// initializes.
        /// </summary>
        public void Register<T>() where T : BaseService
        {
            _services.Add(() => _container.Resolve<T>());
        }

        public virtual void Start()
        {
            foreach (Func<BaseService> service in _services)
            {
                service().Initialize();
            }
        }
    }
}
