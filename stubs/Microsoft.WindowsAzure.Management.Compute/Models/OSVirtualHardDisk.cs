// Stands in for Microsoft.WindowsAzure.Management.Compute (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.
using System;

namespace Microsoft.WindowsAzure.Management.Compute.Models
{
    public class OSVirtualHardDisk
    {
        public string Name { get; set; }

        public string Label { get; set; }

        public string HostCaching { get; set; }

        public string OperatingSystem { get; set; }

        public Uri MediaLink { get; set; }

        public string SourceImageName { get; set; }
    }
}
