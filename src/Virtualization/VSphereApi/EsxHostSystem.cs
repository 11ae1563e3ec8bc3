/*
 * Builds a vSphere host system model from property name/value pairs that arrive through
 * SetProperty, keeping DNS settings, the management NIC spec, version and build strings, BIOS
 * uuid, connection state and VM ids. Read-only properties derive the host name, FQDN, IP addresses
 * and a Version from that stored state. VMs are resolved on each read by matching the stored ids
 * against ObjectsProvider.VirtualMachines. GetSummary packages these values, and
 * IsMaintenanceModeEnabled reads runtime info through the cached-property helper.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Contracts.Virtualization.VSphereApi;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Implementation.Services;
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
	public class EsxHostSystem : EsxObjectBase, IEsxHostSystem
	{
		/// <summary>
		/// Port group name that SetHostNetwork matches, case-insensitively, to pick the management
		/// NIC from "config.network.vnic".
		/// </summary>
		private const string HostNetworkPortgroup = "Management Network";

		public EsxHostSystem( ManagedObjectReference mor )
			: base( mor )
		{
			// Starts empty so single-reference updates in SetProperty can be appended before any
			// full "vm" list arrives.
			VirtualMachineIds = new Collection<string>();
		}

		public string HostName => HostDnsConfig == null || HostDnsConfig.hostName == null ? String.Empty : HostDnsConfig.hostName;

		public EsxHostSystemConnectionState ConnectionState { get; private set; }

		public string FullyQualifiedDomainName
		{
			get
			{
				var config = this.HostDnsConfig;
				// Example: hostName "esx01" with domainName "lab.local" gives "esx01.lab.local";
				// an empty domain gives "esx01"; a missing host name gives an empty string even
				// when a domain is set.
				return config == null || string.IsNullOrEmpty( config.hostName )
						   ? String.Empty
						   : ( !String.IsNullOrEmpty( config.domainName ) ) ? String.Join( ".", config.hostName, config.domainName ) : config.hostName;
			}
		}

		/// <summary>
		/// Comes from the NIC spec chosen by SetHostNetwork, so it stays empty until a matching NIC
		/// property has been applied.
		/// </summary>
		public string IPv4Address => HostNetwork == null || HostNetwork.ip == null ? String.Empty : HostNetwork.ip.ipAddress;

		public IEnumerable<string> IPv6Addresses
		{
			get
			{
				// An empty sequence is returned when any link of the chain is null; otherwise the
				// addresses are copied into a list at the time of the read.
				var ipv6Addresses = ( ( HostNetwork != null ) && ( HostNetwork.ip != null ) && ( HostNetwork.ip.ipV6Config != null ) &&
									  ( HostNetwork.ip.ipV6Config.ipV6Address != null ) )
										? HostNetwork.ip.ipV6Config.ipV6Address.Select( ip => ip.ipAddress ).ToList()
										: Enumerable.Empty<string>();
				return ipv6Addresses;
			}
		}

		public string ManagementServerAddress { get; private set; }

		public IEnumerable<IEsxVirtualMachine> VirtualMachines => ObjectsProvider.VirtualMachines.WhereIds( VirtualMachineIds );

		public IEsxComputeResource ComputeResource => this.Parent as IEsxComputeResource;

		public ICollection<string> VirtualMachineIds { get; private set; }

		public string BiosUuid { get; private set; }

		/// <summary>
		/// Example: VersionPart "6.7.0" and BuildPart "8169922" are joined to "6.7.0.8169922" and
		/// parsed; the result stays null until both parts have been set.
		/// </summary>
		public Version ProductVersion => VersionPart == null || BuildPart == null ? null : Version.Parse( string.Join( ".", VersionPart, BuildPart ) );

		public string FullName { get; private set; }

		private HostVirtualNicSpec HostNetwork { get; set; }

		private HostDnsConfig HostDnsConfig { get; set; }

		private string VersionPart { get; set; }

		private string BuildPart { get; set; }

		[SuppressMessage( "Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Not a property" )]
		public EsxHostSystemSummary GetSummary()
		{
			// The comparison is strict, so a version exactly equal to MinSupportedVersion gives
			// IsSupportedVersion false, and a null version gives false.
			return new EsxHostSystemSummary
					   {
						   Id                 = this.Id,
						   Name               = this.Name,
						   ConnectionState    = this.ConnectionState,
						   ProductVersion     = this.ProductVersion,
						   IsSupportedVersion = ( this.ProductVersion != null ) &&
												( this.ProductVersion > VSphereApi.EsxServer.MinSupportedEsxServerVersionForProtect.MinSupportedVersion )
					   };
		}

		public bool IsMaintenanceModeEnabled()
		{
			// Any value that is not a HostRuntimeInfo, including null, leads to the exception
			// below rather than to a default of false.
			var runtime = GetOrSetCachedProperty( "runtime", true ) as HostRuntimeInfo;
			if( runtime == null )
			{
				string error = SafeFormatter.Format( VirtualizationLocalization.Culture, VirtualizationLocalization.GetHostRuntimeInfoError, Name, ComputeResource.Name );
				throw new InvalidConfigurationException( error );
			}
			return runtime.inMaintenanceMode;
		}

		[SuppressMessage( "Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "As designed" )]
		[SuppressMessage( "Microsoft.Performance", "CA1800:DoNotCastUnnecessarily", Justification = "It's Ok" )]
		internal override void SetProperty( string name, object value )
		{
			// The base class sees every pair first; the handling below only adds host-specific
			// state.
			base.SetProperty( name, value );
			// A single reference under a name that cleans to "vm" appends one id and returns; an
			// array value, or any other name, falls through to the switch.
			if( CleanNestedProperty( name ) == "vm" )
			{
				var mor = value as ManagedObjectReference;
				if( mor != null )
				{
					VirtualMachineIds.Add( mor.Value );
					return;
				}
			}
			switch( name )
			{
				case "vm":
					// A full list replaces the old one, and clearing first keeps ids from an
					// earlier list out; a value that is not an array leaves the collection empty.
					this.VirtualMachineIds.Clear();
					var mors = value as ManagedObjectReference[];
					if( mors != null )
					{
						foreach( var vmMor in mors )
						{
							VirtualMachineIds.Add( vmMor.Value );
						}
					}
					break;

				case "config.network.dnsConfig":
					HostDnsConfig = value as HostDnsConfig;
					break;

				case "config.network.consoleVnic":
				case "config.network.vnic":
					// Both NIC names pass through SetHostNetwork with the name, which picks the
					// selection rule; a value that is not an array leaves HostNetwork unchanged.
					var nics = value as HostVirtualNic[];
					if( nics != null )
					{
						SetHostNetwork( nics, name );
					}
					break;

				case "hardware.systemInfo.uuid":
					this.BiosUuid = value as string;
					break;
				case "summary.managementServerIp":
					ManagementServerAddress = value as string;
					break;
				case "runtime.connectionState":
					EsxHostSystemConnectionState tempConnectionState;
					// The value's text is parsed ignoring case; text that matches no enum member
					// leaves the previous state in place.
					if( Enum.TryParse( value.ToString(), true, out tempConnectionState ) )
					{
						ConnectionState = tempConnectionState;
					}
					break;

				case "config.product.build":
					this.BuildPart = value as string;
					break;

				case "config.product.version":
					this.VersionPart = value as string;
					break;

				case "config.product.fullName":
					this.FullName = value as string;
					break;
			}
		}

		private void SetHostNetwork( IEnumerable<HostVirtualNic> nics, string propertyName )
		{
			// For "config.network.consoleVnic" the first NIC is taken; for "config.network.vnic"
			// it is the first NIC on the management port group.
			HostVirtualNic hostNic = propertyName.Equals( "config.network.consoleVnic", StringComparison.OrdinalIgnoreCase )
										 ? nics.FirstOrDefault() // Old (Management) VNIC for ESX 4.X or earlier
										 : nics.FirstOrDefault( nic => !string.IsNullOrEmpty( nic.portgroup ) && nic.portgroup.Equals( HostNetworkPortgroup, StringComparison.OrdinalIgnoreCase ) );

			// When no NIC matches, any earlier HostNetwork is kept, so the last property that
			// yields a NIC wins.
			if( hostNic != null )
			{
				HostNetwork = hostNic.spec;
			}
		}
	}
}
