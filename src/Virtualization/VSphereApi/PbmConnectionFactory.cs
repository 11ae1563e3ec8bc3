/*
 * Builds policy connections by service reference name and rejects a null name.
 */
using System;
using Replay.ServiceHost.Contracts.Services;

// ReSharper disable once CheckNamespace; this namespace is more concise
namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
	public class PbmConnectionFactory : IPbmConnectionFactory
	{
		private readonly IServicesContainer _servicesContainer;

		public PbmConnectionFactory(IServicesContainer servicesContainer)
		{
			_servicesContainer = servicesContainer;
		}

		public IPbmConnection Create(string svcRefName)
		{
			if (svcRefName == null) { throw new ArgumentNullException(nameof(svcRefName)); }
			// Each new connection receives the service container's shutdown cancellation token.
			return new PbmConnection(svcRefName, _servicesContainer.ShutdownCancellationToken);
		}
	}
}
