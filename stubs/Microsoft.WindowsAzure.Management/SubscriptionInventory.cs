// Part of the stand-in for the classic Azure Service Management SDK (Microsoft.WindowsAzure.Management.*),
// which no registry serves: the stand-in's own in-memory subscription, which the clients read and
// change as the management service would, and which a program or test fills.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Hyak.Common;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Management.Compute.Models;
using Microsoft.WindowsAzure.Management.Storage.Models;

namespace Microsoft.WindowsAzure.Management
{
    /// <summary>
    /// One subscription's cloud services (with their deployments by service name), storage
    /// accounts (with their primary keys) and virtual networks. A missing resource fails with
    /// a CloudException of code "ResourceNotFound", a name already taken with "ConflictError".
    /// </summary>
    public class SubscriptionInventory
    {
        private static readonly ConcurrentDictionary<string, SubscriptionInventory> _subscriptions = new ConcurrentDictionary<string, SubscriptionInventory>();

        public List<HostedServiceListResponse.HostedService> HostedServices { get; } = new List<HostedServiceListResponse.HostedService>();

        public Dictionary<string, List<DeploymentGetResponse>> Deployments { get; } = new Dictionary<string, List<DeploymentGetResponse>>();

        /// <summary>
        /// The role sizes a new cloud service in a location can run.
        /// </summary>
        public Dictionary<string, List<string>> RoleSizesByLocation { get; } = new Dictionary<string, List<string>>();

        public List<StorageAccount> StorageAccounts { get; } = new List<StorageAccount>();

        public Dictionary<string, string> StorageAccountKeys { get; } = new Dictionary<string, string>();

        public List<string> VirtualNetworks { get; } = new List<string>();

        /// <summary>
        /// When set, every call fails with a CloudException of this code (as a refused
        /// certificate fails with "ForbiddenError").
        /// </summary>
        public string FailWithErrorCode { get; set; }

        public static SubscriptionInventory Get(string subscriptionId)
        {
            return _subscriptions.GetOrAdd(subscriptionId, id => new SubscriptionInventory());
        }

        public static void Reset(string subscriptionId)
        {
            SubscriptionInventory removed;
            _subscriptions.TryRemove(subscriptionId, out removed);
        }

        internal static SubscriptionInventory For(CertificateCloudCredentials credentials)
        {
            var inventory = Get(credentials.SubscriptionId);
            if (inventory.FailWithErrorCode != null)
            {
                throw CloudException.Create(inventory.FailWithErrorCode, "The request failed.");
            }

            return inventory;
        }

        internal HostedServiceListResponse.HostedService FindService(string serviceName)
        {
            return HostedServices.FirstOrDefault(s => s.ServiceName == serviceName) ?? throw NotFound("The hosted service " + serviceName);
        }

        internal List<DeploymentGetResponse> DeploymentsOf(string serviceName)
        {
            FindService(serviceName);
            List<DeploymentGetResponse> deployments;
            if (!Deployments.TryGetValue(serviceName, out deployments))
            {
                Deployments[serviceName] = deployments = new List<DeploymentGetResponse>();
            }

            return deployments;
        }

        internal static T Find<T>(IEnumerable<T> items, Func<T, bool> match, string what)
        {
            return items.Where(match).DefaultIfEmpty().First() ?? throw NotFound(what);
        }

        internal static CloudException NotFound(string what)
        {
            return CloudException.Create("ResourceNotFound", what + " does not exist.");
        }

        internal static CloudException Conflict(string what)
        {
            return CloudException.Create("ConflictError", what + " already exists.");
        }
    }
}
