/*
 * Holds one Storage Spaces pool's properties and, in VirtualDisks, the virtual disks found in it.
 * StorageNode.Pools holds these objects, giving a node-to-pool-to-disk tree. Enum fields carry the
 * 16-bit CIM numbers.
 */
using System.Collections.Generic;

namespace Replay.Common.Contracts.Metadata.Storage.StorageSpaces
{
    /// <summary>
    /// An MSFT_StoragePool row and the virtual disks it holds.
    /// </summary>
    public class StoragePool : StorageObject
    {
        public ulong AllocatedSize { get; set; }

        public bool ClearOnDeallocate { get; set; }

        public bool EnclosureAwareDefault { get; set; }

        public string FriendlyName { get; set; }

        /// <summary>
        /// Left unset, this is Healthy (0), not Unknown. The DefaultValue attribute on HealthStatus
        /// does not change an enum's zero default.
        /// </summary>
        public HealthStatus HealthStatus { get; set; }

        public bool IsClustered { get; set; }

        public bool IsPowerProtected { get; set; }

        public bool IsPrimordial { get; set; }

        public bool IsReadOnly { get; set; }

        public ulong LogicalSectorSize { get; set; }

        public string Name { get; set; }

        public string OtherOperationalStatusDescription { get; set; }

        public string OtherUsageDescription { get; set; }

        public ulong PhysicalSectorSize { get; set; }

        public ProvisioningTypeDefault ProvisioningTypeDefault { get; set; }

        public ReadOnlyReason ReadOnlyReason { get; set; }

        public string ResiliencySettingNameDefault { get; set; }

        public RetireMissingPhysicalDisks RetireMissingPhysicalDisks { get; set; }

        public ulong Size { get; set; }

        /// <summary>
        /// An array because a pool can support more than one provisioning type. Like the other
        /// array properties, it stays null until set.
        /// </summary>
        public SupportedProvisioningTypes[] SupportedProvisioningTypes { get; set; }

        public bool SupportsDeduplication { get; set; }

        public ushort[] ThinProvisioningAlertThresholds { get; set; }

        public UsageType Usage { get; set; }

        public OperationalStatus[] OperationalStatus { get; set; }

        /// <summary>
        /// Get-only and created empty, so the list itself can't be replaced; it is filled with Add.
        /// </summary>
        public List<VirtualDisk> VirtualDisks { get; } = new List<VirtualDisk>();
    }
}
