using System;
using Miverex.Common.Contracts.Services;
using Miverex.Common.Contracts.Virtualization.VSphereApi;
using Miverex.ServiceHost.Contracts.Services;

// ReSharper disable once CheckNamespace; this namespace is more concise
namespace Miverex.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary> The Connection factory to basic PBM connections. </summary>
	public interface IPbmConnectionFactory
	{
		/// <summary> Creates a PBM connection from specified service reference. </summary>
		/// <param name="svcRefName"> The name of the service reference in the configuration to create the connection for. </param>
		/// <returns> The created connection object. </returns>
		IPbmConnection Create(string svcRefName);
	}

	public class PbmConnectionFactory : IPbmConnectionFactory
	{
		private readonly IServicesContainer _servicesContainer;

		public PbmConnectionFactory(IServicesContainer servicesContainer)
		{
			_servicesContainer = servicesContainer;
		}

		public IPbmConnection Create(string svcRefName)
		{
			// Rejects null only. Empty names are passed on to the connection.
			if (svcRefName == null) { throw new ArgumentNullException(nameof(svcRefName)); }
			// Each connection gets the services container's shutdown token, so it is cancelled
			// when the host shuts down.
			return new PbmConnection(svcRefName, _servicesContainer.ShutdownCancellationToken);
		}
	}
}
