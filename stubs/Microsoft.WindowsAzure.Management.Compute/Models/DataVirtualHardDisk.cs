// Stands in for Microsoft.WindowsAzure.Management.Compute (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.
using System;

namespace Microsoft.WindowsAzure.Management.Compute.Models
{
    public class DataVirtualHardDisk
    {
        public string Name { get; set; }

        public string Label { get; set; }

        public string HostCaching { get; set; }

        public int? LogicalUnitNumber { get; set; }

        public int LogicalDiskSizeInGB { get; set; }

        public Uri SourceMediaLink { get; set; }
    }
}
