/*
 * Reads a failover cluster's resources, groups, nodes and shared volumes through WMI queries on
 * one server, and offers static checks of the local cluster service and of whether a server
 * reports a cluster. Instance queries go through one IWmi, created on first use from the stored
 * server and credentials and reused afterwards; Connect creates it if needed and connects it
 * early. Each reader fills a select template with invariant culture, maps the returned objects to
 * contract types and builds the list inside the call. Resource and group objects go to the
 * Exchange helper's setters, which fill the Exchange subclasses chosen here.
 */
namespace Replay.Common.Implementation.Cluster.FailoverCluster
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Management;
    using System.ServiceProcess;

    using Microsoft.Win32;

    using Replay.Common.Contracts.Metadata.Cluster;
    using Replay.Common.Contracts.Metadata.Exchange;
    using Replay.Common.Contracts.WmiApi;
    using Replay.Common.Implementation.Metadata;
    using Replay.Common.Implementation.Metadata.Exchange;
    using Replay.Common.Implementation.WmiApi;
    using Replay.Logging;

    /// <summary>
    /// Reads a failover cluster through the MSCluster WMI provider (root\MSCluster) of one of its
    /// nodes. The Exchange information store resource and Exchange virtual server groups come back
    /// as <see cref="ExchangeClusterStore"/> and <see cref="ExchangeVirtualServer"/>, filled by the
    /// Exchange helper's setters.
    /// </summary>
    public class WmiWindowsFailoverClusterHelper : IWindowsFailoverClusterHelper
    {
        /// <summary>
        /// Shared by all instances and the static methods; the cases where a server shows no
        /// cluster are logged here at trace or debug level.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// One empty map shared by all instances and handed to the Exchange helper setters, so they
        /// get no prefetched WMI objects from this class; nothing here writes to it.
        /// </summary>
        private static readonly IDictionary<string, IEnumerable<ManagementObject>> NoPreFetchedData =
            new Dictionary<string, IEnumerable<ManagementObject>>();

        private readonly IWmiFactory _wmiFactory;
        private readonly string _serverName;
        private readonly string _userName;
        private readonly string _password;
        private readonly bool _logExceptions;
        /// <summary>
        /// Created on first use by Wmi and kept, so all queries of one helper share one connection
        /// made with the constructor's credentials.
        /// </summary>
        private IWmi _wmi;

        public WmiWindowsFailoverClusterHelper(IWmiFactory wmiFactory, string serverName, string userName, string password, bool logExceptions)
        {
            _wmiFactory = wmiFactory;
            _serverName = serverName;
            _userName = userName;
            _password = password;
            _logExceptions = logExceptions;
        }

        private IWmi Wmi
        {
            get
            {
                // The cluster namespace is opened with packet privacy, so the WMI traffic is
                // authenticated, signed and encrypted.
                return _wmi ?? (_wmi = _wmiFactory.Create(_serverName, _userName, _password, WmiClusterConstants.ClusterRoot, AuthenticationLevel.PacketPrivacy));
            }
        }

        /// <summary>
        /// Whether the cluster service is installed on this machine (its service key exists).
        /// </summary>
        public static bool IsClusterServiceInstalled()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + WmiClusterConstants.ClusterServiceName))
            {
                // Only the presence of the service key is tested; its values are not read.
                return key != null;
            }
        }

        public static bool IsClusterServiceRunning()
        {
            // Checked first because reading Status of a ServiceController for a service that does
            // not exist throws; without the key the answer is false and the service manager is not
            // asked.
            if (!IsClusterServiceInstalled())
            {
                return false;
            }

            using (var controller = new ServiceController(WmiClusterConstants.ClusterServiceName))
            {
                return controller.Status == ServiceControllerStatus.Running;
            }
        }

        /// <summary>
        /// BoxCluster when the MSCluster provider of the server (null or empty for this machine)
        /// reports a cluster, otherwise None.
        /// </summary>
        public static ClusterType GetClusterVersion(string serverName)
        {
            try
            {
                // Uses its own WmiFactory with no credentials, so the check runs as the current
                // user; any exception is logged at trace level and answered with None.
                var wmi = new WmiFactory().Create(serverName, null, null, WmiClusterConstants.ClusterRoot, AuthenticationLevel.PacketPrivacy);
                return wmi.IsAnyObject(Format(WmiClusterConstants.SelectAll, WmiClusterConstants.ClusterClass), false)
                    ? ClusterType.BoxCluster
                    : ClusterType.None;
            }
            catch (Exception exception)
            {
                _logger.TraceException(exception, "No failover cluster found on '{0}'.", serverName);
                return ClusterType.None;
            }
        }

        public void Connect()
        {
            Wmi.Connect();
        }

        public IEnumerable<ClusterResource> GetResources()
        {
            return Query(Format(WmiClusterConstants.SelectAll, WmiClusterConstants.ClusterResource)).Select(obj =>
            {
                string type = obj.ToStringSafe(WmiClusterConstants.ClusterResourceType);
                // The resource type string picks the class: only the information store type gets
                // ExchangeClusterStore, yet the setter below is called for every resource.
                ClusterResource resource = type == WmiClusterConstants.InformationStoreType ? new ExchangeClusterStore() : new ClusterResource();
                resource.Name = obj.ToStringSafe(WmiClusterConstants.ClusterObjectName);
                resource.Type = type;
                resource.OwnerNode = obj.ToStringSafe(WmiClusterConstants.ClusterObjectOwnerNode);
                VirtualExchangeServerHelper.SetExchangeClusterInformation(obj, resource, NoPreFetchedData);
                return resource;
            }).ToList();
        }

        public IEnumerable<ClusterResourceGroup> GetGroups()
        {
            return Query(Format(WmiClusterConstants.SelectAll, WmiClusterConstants.ClusterResourceGroup)).Select(obj =>
            {
                var antiAffinityClassNames = obj.GetSafeValueOrDefault<string[]>(WmiClusterConstants.ClusterResourceGroupAntiAffinityClassNames);
                // A group whose anti-affinity class names are null becomes a plain group; only one
                // listing the Exchange virtual server class becomes ExchangeVirtualServer.
                ClusterResourceGroup group = antiAffinityClassNames != null && antiAffinityClassNames.Contains(WmiClusterConstants.ClusterExchangeVirtualServerGroup)
                    ? new ExchangeVirtualServer()
                    : new ClusterResourceGroup();
                group.Name = obj.ToStringSafe(WmiClusterConstants.ClusterObjectName);
                group.OwnerNode = obj.ToStringSafe(WmiClusterConstants.ClusterObjectOwnerNode);
                VirtualExchangeServerHelper.SetExchangeGroupSetter(obj, group, NoPreFetchedData);
                return group;
            }).ToList();
        }

        /// <summary>
        /// Each node with the addresses of its network interfaces. The provider gives no domain,
        /// so FQDN is the node name.
        /// </summary>
        public IEnumerable<ClusterNode> GetNodes()
        {
            return Query(Format(WmiClusterConstants.SelectAll, WmiClusterConstants.ClusterNodeClass)).Select(obj =>
            {
                var node = new ClusterNode { Name = obj.ToStringSafe(WmiClusterConstants.ClusterObjectName) };
                node.FQDN = node.Name;
                // One more WMI query per node for its network interfaces, so a cluster of N nodes
                // costs N + 1 queries.
                foreach (var networkInterface in Query(Format(WmiClusterConstants.SelectNodeIPAddresses, node.Name)))
                {
                    // Per interface, the single address property comes first, then the IPv4 list,
                    // then the IPv6 list; a null list counts as empty.
                    var addresses = new[] { networkInterface.ToStringSafe(WmiClusterConstants.ClusterNetworkInterfaceAddress) }
                        .Concat(networkInterface.GetSafeValueOrDefault<string[]>(WmiClusterConstants.ClusterNetworkInterfaceIPv4Addresses) ?? new string[0])
                        .Concat(networkInterface.GetSafeValueOrDefault<string[]>(WmiClusterConstants.ClusterNetworkInterfaceIPv6Addresses) ?? new string[0]);
                    foreach (var address in addresses.Where(a => !string.IsNullOrEmpty(a) && !node.Addresses.Contains(a)))
                    {
                        node.Addresses.Add(address);
                    }
                }

                return node;
            }).ToList();
        }

        /// <summary>
        /// True when the first label of address is the cluster's name (MSCluster_Cluster). A host
        /// without the cluster provider (no cluster node) answers false.
        /// </summary>
        public bool IsClusterAddress(string address)
        {
            try
            {
                // Only the name of the first MSCluster_Cluster object is used.
                string clusterName = Query(Format(WmiClusterConstants.SelectAll, "MSCluster_Cluster"))
                    .Select(obj => obj.ToStringSafe(WmiClusterConstants.ClusterObjectName)).FirstOrDefault();
                // Compared case-insensitively with the text before the first dot: "CLUS01.lab"
                // matches cluster name "clus01", "node1.lab" does not; an empty cluster name
                // answers false.
                return !string.IsNullOrEmpty(clusterName) && string.Equals(address.Split('.')[0], clusterName, StringComparison.OrdinalIgnoreCase);
            }
            catch (WmiException exception)
            {
                // Only WmiException is caught, which is how a host without the cluster namespace
                // answers false.
                _logger.DebugException(exception, "'{0}' is not a failover cluster node", _serverName);
                return false;
            }
        }

        /// <summary>
        /// The owner node of the cluster shared volume whose path location lies in; for a location
        /// on no shared volume, the owner node of the cluster's core group ("Cluster Group").
        /// </summary>
        public string GetOwnerNodeAddress(string location, IWmiWrapperFactory wmiWrapperFactory)
        {
            foreach (var volume in Query(Format(WmiClusterConstants.SelectAll, "MSCluster_ClusterSharedVolume")))
            {
                string volumeName = volume.ToStringSafe("VolumeName");
                // The volume name's trailing backslash is dropped before the case-insensitive
                // prefix test, so volume "C:\ClusterStorage\Volume1\" matches both
                // "C:\ClusterStorage\Volume1" and "C:\ClusterStorage\Volume1\vm1".
                if (!string.IsNullOrEmpty(volumeName) && location.StartsWith(volumeName.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                {
                    foreach (ManagementBaseObject resource in volume.GetRelated("MSCluster_Resource"))
                    {
                        // The first related resource decides and ends the search; a matching
                        // volume with no related resource lets the loop go on to later volumes.
                        return resource.ToStringSafe(WmiClusterConstants.ClusterObjectOwnerNode);
                    }
                }
            }

            // When no volume answered, all groups are read again and the owner of the group named
            // exactly "Cluster Group" is returned, or null if there is none.
            return GetGroups().Where(group => group.Name == "Cluster Group").Select(group => group.OwnerNode).FirstOrDefault();
        }

        private IEnumerable<ManagementObject> Query(string query)
        {
            // Every query passes the logExceptions flag given at construction.
            return Wmi.ExecuteQuery(query, _logExceptions);
        }

        private static string Format(string template, params object[] args)
        {
            // Invariant culture keeps the filled-in templates the same whatever the machine's
            // locale.
            return string.Format(CultureInfo.InvariantCulture, template, args);
        }
    }
}
