using System;

namespace Replay.Common.Contracts.WmiApi.Environment
{
    /// <summary>
    /// An installed product, from Win32_Product or the uninstall registry keys.
    /// IdentifyingNumber is the product code without braces.
    /// </summary>
    public class ProductInfo
    {
        public string Caption { get; set; }

        public string Description { get; set; }

        public string IdentifyingNumber { get; set; }

        public string InstallLocation { get; set; }

        public string InstallSource { get; set; }

        public string Name { get; set; }

        public string PackageName { get; set; }

        public string Vendor { get; set; }

        public Version Version { get; set; }

        public string LocalPackage { get; set; }
    }
}
