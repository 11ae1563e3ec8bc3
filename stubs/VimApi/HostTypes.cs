// Stand-in for the host and datastore-browser data objects of VMware's vim25 SOAP client (VimApi),
// as plain classes with the WSDL's field names.
using System;

namespace VimApi
{
    public class HostCpuInfo : DynamicData
    {
        public short numCpuPackages;
        public short numCpuCores;
        public short numCpuThreads;
        public long hz;
    }

    public class HostCpuPackage : DynamicData
    {
        public short index;
        public string vendor;
        public long hz;
        public string description;
    }

    public class HostDnsConfig : DynamicData
    {
        public string hostName;
        public string domainName;
    }

    public class HostIpConfigIpV6Address : DynamicData
    {
        public string ipAddress;
        public int prefixLength;
    }

    public class HostIpConfigIpV6AddressConfiguration : DynamicData
    {
        public HostIpConfigIpV6Address[] ipV6Address;
    }

    public class HostIpConfig : DynamicData
    {
        public bool dhcp;
        public string ipAddress;
        public string subnetMask;
        public HostIpConfigIpV6AddressConfiguration ipV6Config;
    }

    public class HostVirtualNicSpec : DynamicData
    {
        public HostIpConfig ip;
        public string mac;
    }

    public class HostVirtualNic : DynamicData
    {
        public string device;
        public string key;
        public string portgroup;
        public HostVirtualNicSpec spec;
    }

    public class HostNetworkInfo : DynamicData
    {
        public HostVirtualNic[] vnic;
        public HostVirtualNic[] consoleVnic;
        public HostDnsConfig dnsConfig;
    }

    public class HostRuntimeInfo : DynamicData
    {
        /// <summary>
        /// connectionState is a plain string here, whereas the WSDL's HostRuntimeInfo types it as
        /// the HostSystemConnectionState enumeration (connected, notResponding, disconnected).
        /// </summary>
        public string connectionState;
        public bool inMaintenanceMode;
    }

    public class FileQueryFlags : DynamicData
    {
        public bool fileType;
        public bool fileSize;
        public bool modification;
        public bool fileOwner;
        public bool fileOwnerSpecified;
    }

    public class HostDatastoreBrowserSearchSpec : DynamicData
    {
        public FileQueryFlags details;
        public bool searchCaseInsensitive;
        public bool searchCaseInsensitiveSpecified;
        public string[] matchPattern;
    }

    public class FileInfo : DynamicData
    {
        public string path;
        public string friendlyName;
        public long fileSize;
        public bool fileSizeSpecified;
        public DateTime modification;
        public bool modificationSpecified;
    }

    public class HostDatastoreBrowserSearchResults : DynamicData
    {
        public ManagedObjectReference datastore;
        public string folderPath;
        public FileInfo[] file;
    }
}
