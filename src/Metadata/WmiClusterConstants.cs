/*
 * Collects the string literals used to query the Windows failover cluster WMI provider. These
 * include the namespace path, class and association names, resource type and group names, property
 * and method names, and query templates. The templates are composite format strings: string.Format
 * fills {0}, {1} and so on, and doubled braces come out as single literal braces. A second set
 * targets SQL Server's WMI provider to read an instance's TCP port. Every member is const, so its
 * value is compiled into each calling assembly, and a change takes effect there only after a
 * rebuild.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Common.Implementation.Metadata
{
	public static class WmiClusterConstants
	{
		/// <summary>
		/// Service name of the failover cluster service, separate from the WMI namespace that
		/// follows.
		/// </summary>
		public const string ClusterServiceName = "ClusSvc";
		/// <summary>
		/// Starts with a backslash so it can follow a machine prefix directly: appended to \\server
		/// it gives \\server\root\MSCluster.
		/// </summary>
		public const string ClusterRoot = @"\root\MSCluster";
		/// <summary>
		/// WMI class names in the cluster namespace. Any of them can fill the {0} of SelectAll, so
		/// ClusterNodeClass gives SELECT * FROM MSCluster_Node.
		/// </summary>
		public const string ClusterResource = "MSCluster_Resource";
		public const string ClusterResourceGroup = "MSCluster_ResourceGroup";
		public const string ClusterNodeClass = "MSCluster_Node";
		public const string ClusterNetworkInterfaceClass = "MSCluster_NetworkInterface";
		public const string ClusterNetworkClass = "MSCluster_Network";
		public const string ClusterClass = "MSCluster_Cluster";
		public const string ClusterQuorumResourceClass = "MSCluster_ClusterToQuorumResource";
		public const string ClusterSharedVolumeClass = "MSCluster_ClusterSharedVolume";
		public const string ClusterDiskPartitionClass = "MSCluster_DiskPartition";

		public const string ClusterDiskToDiskPartitionClass = "MSCluster_DiskToDiskPartition";
		public const string ClusterNodeToActiveResourceClass = "MSCluster_NodeToActiveResource";
		public const string ClusterResourceToDependentResourceClass = "MSCluster_ResourceToDependentResource";

		/// <summary>
		/// These are resource group and resource type values, not WMI class names. They contain
		/// spaces, so inside WQL they must sit in a quoted literal, as the '{2}' of
		/// SelectResourcesWmiQueryTemplate provides.
		/// </summary>
		public const string ClusterExchangeVirtualServerGroup = "Microsoft Exchange Virtual Server";
		public const string ClusterPhysicalDiskResourceClass = "Physical Disk";
		public const string ClusterIpAddressResourceClass = "IP Address";
		public const string ClusterNetworkNameResourceClass = "Network Name";
		public const string ClusterFileShareWitnessResourceClass = "File Share Witness";
		/// <summary>
		/// Names of MSCluster_Resource methods, so they are invoked rather than read as properties.
		/// </summary>
		public const string ClusterResourceBringOnline = "BringOnline";
		public const string ClusterResourceTakeOffline = "TakeOffline";

		/// <summary>
		/// Several property values recur under other constant names. OwnerNode also appears as
		/// ClusterResourceDiskOwnerNode, and Address appears in the resource, network and network
		/// interface groups. Editing one constant's value therefore leaves the others unchanged.
		/// </summary>
		public const string ClusterObjectName = "Name";
		public const string ClusterObjectOwnerNode = "OwnerNode";
		public const string ClusterObjectState = "State";
		public const string ClusterObjectPrivateProperties = "PrivateProperties";
		public const string ClusterObjectCharacteristics = "Characteristics";

		public const string ClusterBackupInProgress = "BackupInProgress";
		public const string ClusterDefaultNetworkRole = "DefaultNetworkRole";

		public const string ClusterEnableSharedVolumes = "EnableSharedVolumes";
		public const string ClusterMaxNumberOfNodes = "MaxNumberOfNodes";
		public const string ClusterQuorumPath = "QuorumPath";
		/// <summary>
		/// The 2003-suffixed constants hold different property names from their unsuffixed
		/// partners, such as MaintenanceFile beside QuorumPath and Signature beside DiskSignature.
		/// </summary>
		public const string ClusterQuorumPath2003 = "MaintenanceFile";
		public const string ClusterQuorumType = "QuorumType";
		public const string ClusterSharedVolumesRoot = "SharedVolumesRoot";
		public const string ClusterNodeBuildNumber = "BuildNumber";
		public const string ClusterNodeInstanceId = "NodeInstanceID";
		public const string ClusterNodeMajorVersion = "MajorVersion";
		public const string ClusterNodeMinorVersion = "MinorVersion";

		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Csd",
			Justification = "This is well-known abbreviature")]
		public const string ClusterNodeCsdVersion = "CSDVersion";

		public const string ClusterResourceDescription = "Description";
		public const string ClusterResourcePersistentState = "PersistentState";
		public const string ClusterResourceType = "Type";
		public const string ClusterResourceFlags = "Flags";
		public const string ClusterResourceSpecificStatus = "ResourceSpecificStatus";
		public const string ClusterResourceRestartAction = "RestartAction";
		public const string ClusterResourceSharePath = "SharePath";
		public const string ClusterResourceDiskIdType = "DiskIdType";
		public const string ClusterResourceDiskSignature = "DiskSignature";
		public const string ClusterResourceDiskIdGuid = "DiskIdGuid";
		public const string ClusterResourceDiskPath = "DiskPath";
		public const string ClusterResourceDiskReload = "DiskReload";
		public const string ClusterResourceDiskVolumeInfo = "DiskVolumeInfo";
		public const string ClusterResourceDiskOwnerNode = "OwnerNode";

		/// <summary>
		/// Formatting with the id d1 gives ASSOCIATORS OF {MSCluster_Disk.ID="d1"} Where
		/// ResultClass=MSCluster_DiskPartition. The doubled braces survive as single braces, and
		/// the escaped quotes wrap the id.
		/// </summary>
		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly",
			MessageId = "Associators", Justification = "Word is from WMI")]
		public const string ClusterDiskPartitionAssociators =
			"ASSOCIATORS OF {{MSCluster_Disk.ID=\"{0}\"}} Where ResultClass=MSCluster_DiskPartition";

		/// <summary>
		/// Takes a partition Path value and follows the MSCluster_ClusterSharedVolumeToPartition
		/// association to the shared-volume objects linked to that partition.
		/// </summary>
		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly",
			MessageId = "Associators", Justification = "Word is from WMI")]
		public const string ClusterSharedVolumeAssociators =
			"ASSOCIATORS OF {{MSCluster_DiskPartition.Path=\"{0}\"}} WHERE AssocClass=MSCluster_ClusterSharedVolumeToPartition";

		/// <summary>
		/// Partition property names. The value read through ClusterDiskPartitionPath is the kind of
		/// key that ClusterSharedVolumeAssociators and ClusterPartitionPathPattern take as {0}.
		/// </summary>
		public const string ClusterDiskPartitionPath = "Path";
		public const string ClusterDiskPartitionGuid = "VolumeGuid";
		public const string ClusterDiskPartitionName = "VolumeName";
		public const string ClusterDiskPartitionNumber = "PartitionNumber";
		public const string ClusterDiskPartitionTotalSize = "TotalSize";
		public const string ClusterDiskFreeSpace = "FreeSpace";
		public const string ClusterResourceIsClusterSharedVolume = "IsClusterSharedVolume";

		public const string ClusterResourceDiskSignature2003 = "Signature";
		public const string ClusterResourceDiskIdGuid2003 = "SerialNumber";
		public const string ClusterResourceDiskVolumeInfo2003 = "MountVolumeInfo";
		public const string ClusterResourceVolumeGuids2003 = "MPVolGuids";
		public const string ClusterResourceCreatingDomainController = "CreatingDC";
		public const string ClusterResourceDnsName = "DnsName";
		public const string ClusterResourceObjectGuid = "ObjectGUID";
		public const string ClusterResourceAddress = "Address";
		public const string ClusterResourceNetwork = "Network";
		public const string ClusterResourceDhcpAddress = "DhcpAddress";
		public const string ClusterResourceDhcpServer = "DhcpServer";
		public const string ClusterResourceDhcpSubnetMask = "DhcpSubnetMask";
		public const string ClusterResourceEnableDhcp = "EnableDhcp";
		public const string ClusterResourceEnableNetBios = "EnableNetBIOS";
		public const string ClusterResourceSubnetMask = "SubnetMask";
		public const string ClusterResourceClusteredStorageType = "ClusteredStorageType";
		public const string ClusterResourceDestinationPath = "DestPath";
		public const string ClusterResourceNetworkName = "NetworkName";
		public const string ClusterResourceDatabaseGuid = "DatabaseGuid";
		public const string ClusterResourceStorageGroupGuid = "StorageGroupGuid";
		public const string ClusterResourceLastMountedOnServer = "LastMountedOnServer";

		//Resource Group
		public const string ClusterResourceGroupAntiAffinityClassNames = "AntiAffinityClassNames";
		public const string ClusterResourceGroupGroupType = "GroupType";
		public const string ClusterResourceGroupExchangeVirtualServerName = "MSExchange_VirtualServerName";

		//Network
		public const string ClusterNetworkAddress = "Address";
		public const string ClusterNetworkIPv4Addresses = "IPv4Addresses";
		public const string ClusterNetworkIPv6Addresses = "IPv6Addresses";
		public const string ClusterNetworkAddressMask = "AddressMask";
		public const string ClusterNetworkIPv4PrefixLengths = "IPv4PrefixLengths";
		public const string ClusterNetworkIPv6PrefixLengths = "IPv6PrefixLengths";
		public const string ClusterNetworkRole = "Role";

		public const string ClusterNetworkInterfaceNetwork = "Network";
		public const string ClusterNetworkInterfaceDhcpAddress = "DhcpAddress";
		public const string ClusterNetworkInterfaceDhcpServer = "DhcpServer";
		public const string ClusterNetworkInterfaceDhcpSubnetMask = "DhcpSubnetMask";
		public const string ClusterNetworkInterfaceEnableDhcp = "EnableDhcp";
		public const string ClusterNetworkInterfaceEnableNetBios = "EnableNetBIOS";
		public const string ClusterNetworkInterfaceSubnetMask = "SubnetMask";
		public const string ClusterNetworkInterfaceAdapter = "Adapter";
		public const string ClusterNetworkInterfaceAvailability = "Availability";
		public const string ClusterNetworkInterfaceDeviceId = "DeviceId";
		public const string ClusterNetworkInterfaceDhcpEnabled = "DhcpEnabled";
		/// <summary>
		/// A network interface's node is read from SystemName; no property is named Node.
		/// </summary>
		public const string ClusterNetworkInterfaceNode = "SystemName";
		public const string ClusterNetworkInterfaceAddress = "Address";
		public const string ClusterNetworkInterfaceIPv4Addresses = "IPv4Addresses";
		public const string ClusterNetworkInterfaceIPv6Addresses = "IPv6Addresses";

		public const string DatabaseInstanceType = "Microsoft Exchange Database Instance";
		public const string InformationStoreType = "Microsoft Exchange Information Store";

		/// <summary>
		/// Cluster resource type names for SQL Server, compared as values just like the Exchange
		/// type names.
		/// </summary>
		public const string SqlAvailabilityGroupType = "SQL Server Availability Group";
		public const string SqlServerType = "SQL Server";
		public const string SqlVirtualServerName = "VirtualServerName";
		public const string SqlLocalInstanceName = "InstanceName";
		public const string SqlServerComputerManagementPrefix = "ComputerManagement";
		/// <summary>
		/// The escaped backslashes give root\Microsoft\SqlServer, which, unlike ClusterRoot, has no
		/// leading separator.
		/// </summary>
		public const string SqlServerRootNamespace = "root\\Microsoft\\SqlServer";
		/// <summary>
		/// Format this with an instance name. It keeps the TcpDynamicPorts or TcpPort rows of the
		/// IPALL entry and drops rows whose string value is empty. The column named by
		/// PropertyStringValueName then holds the port text. Each continuation piece starts with a
		/// space, so the joined clause keeps its words apart.
		/// </summary>
		public const string SqlServerListeningPortQuery =
			"SELECT * FROM ServerNetworkProtocolProperty WHERE InstanceName = '{0}' AND (PropertyName = 'TcpDynamicPorts' OR PropertyName = 'TcpPort') " +
			" AND IPAddressName = 'IPALL' " +
			" AND PropertyStrVal != ''";

		public const string PropertyStringValueName = "PropertyStrVal";
		/// <summary>
		/// The three slots are class, property and value. For example, MSCluster_Resource, Type and
		/// Physical Disk give SELECT * FROM MSCluster_Resource WHERE Type='Physical Disk'.
		/// </summary>
		public const string SelectResourcesWmiQueryTemplate = "SELECT * FROM {0} WHERE {1}='{2}'";
		public const string SelectAll = "SELECT * FROM {0}";
		/// <summary>
		/// Starts from one cluster by name and follows the association class in {1}. Formatting
		/// with c1 and ClusterQuorumResourceClass gives Associators of
		/// {MSCluster_Cluster.Name='c1'} WHERE AssocClass = MSCluster_ClusterToQuorumResource.
		/// </summary>
		public const string SelectClusterLink = @"Associators of {{MSCluster_Cluster.Name='{0}'}} WHERE AssocClass = {1}";
		/// <summary>
		/// Only the node name is substituted, because the association class is fixed, so the query
		/// yields that node's network interface objects.
		/// </summary>
		public const string SelectNodeIPAddresses =
			@"ASSOCIATORS of {{MSCluster_Node.Name='{0}'}} WHERE AssocClass = MSCluster_NodeToNetworkInterface";

		/// <summary>
		/// Object-path patterns written like the references inside the associator queries, with
		/// double quotes around the key. They have no doubled braces, since they are not wrapped in
		/// braces.
		/// </summary>
		public const string ClusterDiskPathPattern = "MSCluster_Disk.ID=\"{0}\"";
		public const string ClusterPartitionPathPattern = "MSCluster_DiskPartition.Path=\"{0}\"";
		/// <summary>
		/// These prefixes have no placeholder and no quote, so the key value and its quotes must be
		/// appended or compared separately.
		/// </summary>
		public const string ClusterResourceNamePrefix = "MSCluster_Resource.Name=";
		public const string ClusterNodeNamePrefix = "MSCluster_Node.Name=";

		/// <summary>
		/// Names of the two reference properties on a dependency association instance, where
		/// Antecedent is the object depended on.
		/// </summary>
		public const string Antecedent = "Antecedent";
		public const string Dependent = "Dependent";
	}
}
