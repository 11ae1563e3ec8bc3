namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    using Replay.Common.Contracts.Virtualization.ESXi;
    using Replay.Common.Contracts.Virtualization.VSphereApi;

    /// <summary>
    /// ESX host system.
    /// </summary>
    public interface IEsxHostSystem : IEsxObject, IManagedObjectReference
    {
        /// <summary>
        /// Gets the name of the host.
        /// </summary>
        string HostName { get; }

        /// <summary>
        /// Gets the host connection state.
        /// </summary>
        EsxHostSystemConnectionState ConnectionState { get; }

        /// <summary>
        /// Gets the fully qualified domain name.
        /// </summary>
        string FullyQualifiedDomainName { get; }

        /// <summary>
        /// Gets IPv4 address.
        /// </summary>
        string IPv4Address { get; }

        /// <summary>
        /// Gets IPv6 addresses array.
        /// </summary>
        IEnumerable<string> IPv6Addresses { get; }

        /// <summary>
        /// Gets the management server address.
        /// </summary>
        string ManagementServerAddress { get; }

        /// <summary>
        /// Gets the compute resource.
        /// </summary>
        IEsxComputeResource ComputeResource { get; }

        /// <summary>
        /// Gets virtual machines.
        /// </summary>
        IEnumerable<IEsxVirtualMachine> VirtualMachines { get; }

        /// <summary>
        /// Gets the virtual machine ids.
        /// </summary>
        ICollection<string> VirtualMachineIds { get; }

        /// <summary>
        /// Gets the bios UUID.
        /// </summary>
        string BiosUuid { get; }

        /// <summary>
        /// Gets the product version.
        /// </summary>
        System.Version ProductVersion { get; }

        /// <summary>
        /// Gets the full name of the host.
        /// </summary>
        string FullName { get; }

        /// <summary>
        /// Gets the summary
        /// </summary>
        /// <returns>Summary object</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Not a property")]
        EsxHostSystemSummary GetSummary();

        /// <summary>
        /// Determines whether host is in maintenance mode.
        /// </summary>
        /// <returns><value>true</value> if host is in maintenance mode, otherwise <value>false</value>.</returns>
        bool IsMaintenanceModeEnabled();
    }
}
