/*
 * Reads Exchange failover-cluster metadata through a cluster helper. The public methods connect
 * the helper, take the Exchange cluster store from the cluster's resources and the Exchange
 * virtual servers from its groups, and attach those servers to the store. A separate method
 * reduces the virtual servers to one name, logging rather than throwing on failure. The two static
 * setters fill an Exchange group or store from the PrivateProperties bag of a WMI object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Management;

// ReSharper disable CheckNamespace

namespace Replay.Common.Implementation.Metadata.Exchange
// ReSharper restore CheckNamespace
{
    using Replay.Common.Contracts.CollectionAlgorithms;
    using Replay.Common.Contracts.Metadata.Cluster;
    using Replay.Common.Contracts.Metadata.Exchange;
    using Replay.Common.Implementation.Cluster.FailoverCluster;
    using Replay.Common.Implementation.WmiApi;
    using Replay.Logging;

    /// <summary>
    /// Helper class to identify the Exchange Virtual server.
    /// </summary>
    public class VirtualExchangeServerHelper : IVirtualExchangeServerHelper
    {
        /// <summary>
        /// holds value for cluster helper.
        /// </summary>
        private readonly IWindowsFailoverClusterHelper _clusterHelper;

        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualExchangeServerHelper"/> class.
        /// </summary>
        /// <param name="helper">
        /// The helper.
        /// </param>
        public VirtualExchangeServerHelper(IWindowsFailoverClusterHelper helper)
        {
            // Kept for the instance's lifetime; the public methods here call Connect on it before
            // querying.
            _clusterHelper = helper;
        }

        /// <summary>
        /// Get Exchange cluster store information.
        /// </summary>
        /// <returns>
        /// Cluster configuration details.
        /// </returns>
        public ExchangeClusterStore GetExchangeClusterInformation()
        {
            _clusterHelper.Connect();
            // Only the first resource that is an ExchangeClusterStore is used; the result is null
            // when the cluster has none.
            ExchangeClusterStore clusterStore =
                _clusterHelper.GetResources().OfType<ExchangeClusterStore>().FirstOrDefault();

            // Virtual servers come from the cluster groups, not the resources, so they are
            // appended to the store's collection through an ICollection cast, which needs that
            // property to hold a mutable collection.
            if (clusterStore != null)
            {
                ((ICollection<ExchangeVirtualServer>)clusterStore.ExchangeVirtualServers).AddRange(GetExchangeVirtualServers());
            }

            return clusterStore;
        }

        public IEnumerable<ExchangeVirtualServer> GetExchangeVirtualServers()
        {
            // Deferred query: groups are fetched only when enumerated, and the helper must already
            // be connected, as both callers ensure.
            return _clusterHelper.GetGroups().OfType<ExchangeVirtualServer>().Where(server => server != null);
        }

        /// <summary>
        /// Get the virtual server computer name.
        /// </summary>
        /// <returns>
        /// name of the exchange computer.
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "YES!")]
        public string GetExchangeSingleVirtualInstanceName()
        {
            try
            {
                _clusterHelper.Connect();
                // Materialised once so that counting and taking the first element do not query the
                // groups twice.
                var virtualServers = GetExchangeVirtualServers().ToList();
                int count = virtualServers.Count();

                if (count > 0)
                {
                    // With three servers, the first in group order is returned and the warning
                    // below logs a count of 3.
                    var virtualServer = virtualServers.First();

                    if (count > 1)
                    {
                        _logger.Warn(
                            "{0} Exchange Virtual Servers detected which is unsupported. '{1}' server selected.",
                            count,
                            virtualServer);
                    }

                    return virtualServer.VirtualServerName;
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from Connect, is logged and ends in the same null
                // result as finding no servers.
                _logger.TraceException(e, "Failed to retrieve virtual server name.");
            }

            return null;
        }

        /// <summary>
        /// Sets the exchange group setter.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <param name="resourceGroup">The resource group.</param>
        /// <param name="preFetchedData">The pre fetched data.</param>
        internal static void SetExchangeGroupSetter(
            ManagementBaseObject obj,
            ClusterResourceGroup resourceGroup,
            IDictionary<string, IEnumerable<ManagementObject>> preFetchedData)
        {
            var group = resourceGroup as ExchangeVirtualServer;
            if (group != null && obj != null)
            {
                // PrivateProperties is read as an embedded WMI object; when it is missing or has
                // no properties, the group's name is left unchanged.
                ManagementBaseObject privateProperties = obj.GetSafeValueOrDefault<ManagementBaseObject>("PrivateProperties");
                if (privateProperties != null && privateProperties.Properties.Count > 0)
                {
                    // Assumes the bag contains the Exchange virtual server name property with a
                    // non-null value.
                    group.VirtualServerName =
                        privateProperties.Properties["MSExchange_VirtualServerName"].Value.ToString();
                }
            }
        }

        /// <summary>
        /// Sets the exchange cluster information.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <param name="resource">The resource group.</param>
        /// <param name="preFetchedData">The pre fetched data.</param>
        internal static void SetExchangeClusterInformation(ManagementBaseObject obj, ClusterResource resource, IDictionary<string, IEnumerable<ManagementObject>> preFetchedData)
        {
            var group = resource as ExchangeClusterStore;
            if (group != null && obj != null)
            {
                var privateProperties = obj.GetSafeValueOrDefault<ManagementBaseObject>("PrivateProperties");
                if (privateProperties != null)
                {
                    // The raw storage-type value is converted to an int with the invariant culture
                    // and then mapped to the cluster type by the metadata service.
                    group.ClusteredStorageType = ExchangeMetadataService.GetExchangeClusterType(
                        Convert.ToInt32(privateProperties.Properties["ClusteredStorageType"].Value, CultureInfo.InvariantCulture));
                    // Convert.ToString with the invariant culture turns a null property value into
                    // an empty string rather than throwing.
                    group.DestinationPath = Convert.ToString(privateProperties.Properties["DestPath"].Value, CultureInfo.InvariantCulture);
                    group.NetworkName = Convert.ToString(privateProperties.Properties["NetworkName"].Value, CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// A single static logger is shared by the instance and static members of this class.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    }
}
