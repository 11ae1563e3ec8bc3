/*
 * Turns an XML role-size listing into a metadata collection. Each RoleSize element yields one
 * entry holding its name, core count, memory in megabytes and maximum data disk count, but only
 * when its SupportedByVirtualMachines value is true; other sizes are skipped. Null or empty input
 * returns an empty collection without parsing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.CloudServiceManagement;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.CloudServiceManagement
{
    public static class WindowsAzureVirtualMachineSizeMetadataParser
    {
        /// <summary>
        /// Every element is looked up with this namespace, so elements in no namespace or in
        /// another one are not matched.
        /// </summary>
        private const string WindowsAzureNamespace = "http://schemas.microsoft.com/windowsazure";

        private const string RoleSize = "RoleSize";

        private const string Name = "Name";

        private const string Cores = "Cores";

        private const string MemoryInMb = "MemoryInMb";

        private const string MaxDataDiskCount = "MaxDataDiskCount";

        private const string SupportedByVirtualMachines = "SupportedByVirtualMachines";

        public static WindowsAzureVirtualMachineSizeMetadataCollection Parse(string xmlContent)
        {
            var virtualMachineSizeMetadata = new WindowsAzureVirtualMachineSizeMetadataCollection();
            if (string.IsNullOrEmpty(xmlContent))
            {
                return virtualMachineSizeMetadata;
            }

            var document = XDocument.Parse(xmlContent);
            XName roleSize = XName.Get(RoleSize, WindowsAzureNamespace);
            // Descendants searches every depth, so RoleSize elements nested anywhere in the
            // document are picked up.
            foreach (var roleSizeElement in document.Descendants(roleSize))
            {
                var currentMetadata = new WindowsAzureVirtualMachineSizeMetadata();

                XName supportedByVirtualMachines = XName.Get(SupportedByVirtualMachines, WindowsAzureNamespace);
                // Single throws when the child element is missing or appears more than once, and
                // bool.Parse throws on anything but true or false in any letter case.
                if (bool.Parse(roleSizeElement.Descendants(supportedByVirtualMachines).Single().Value))
                {
                    XName name = XName.Get(Name, WindowsAzureNamespace);
                    currentMetadata.Name = roleSizeElement.Descendants(name).Single().Value;

                    XName cores = XName.Get(Cores, WindowsAzureNamespace);
                    string numberOfCoresAsString = roleSizeElement.Descendants(cores).Single().Value;
                    // Parsed with the invariant culture; negative or non-numeric text throws
                    // instead of being skipped.
                    currentMetadata.NumberOfCores = uint.Parse(numberOfCoresAsString, CultureInfo.InvariantCulture);

                    XName memoryInMb = XName.Get(MemoryInMb, WindowsAzureNamespace);
                    string availableMemoryInMegabytesAsString = roleSizeElement.Descendants(memoryInMb).Single().Value;
                    // Memory is stored as ulong, while core and disk counts are uint.
                    currentMetadata.AvailableMemoryInMegabytes = ulong.Parse(availableMemoryInMegabytesAsString, CultureInfo.InvariantCulture);

                    XName maxDataDiskCount = XName.Get(MaxDataDiskCount, WindowsAzureNamespace);
                    string numberOfDataDisksAsString = roleSizeElement.Descendants(maxDataDiskCount).Single().Value;
                    currentMetadata.NumberOfDataDisks = uint.Parse(numberOfDataDisksAsString, CultureInfo.InvariantCulture);

                    // Only supported sizes are added, so a skipped element's empty metadata object
                    // is discarded.
                    virtualMachineSizeMetadata.Add(currentMetadata);
                }
            }

            return virtualMachineSizeMetadata;
        }
    }
}
