// Stand-in for the virtual device data objects of VMware's vim25 SOAP client (VimApi): the device
// tree, the backings and the device change spec, as plain classes with the WSDL's field names.
namespace VimApi
{
    public class VirtualDeviceBackingInfo : DynamicData
    {
    }

    public class VirtualDeviceFileBackingInfo : VirtualDeviceBackingInfo
    {
        public string fileName;
        public ManagedObjectReference datastore;
    }

    public class VirtualDeviceDeviceBackingInfo : VirtualDeviceBackingInfo
    {
        public string deviceName;
        public bool useAutoDetect;
        /// <summary>
        /// In the generated vim25 client, XmlSerializer sends useAutoDetect only when
        /// useAutoDetectSpecified is true. This stub has no serializer, so each ...Specified field
        /// here is a plain flag that nothing in this file reads.
        /// </summary>
        public bool useAutoDetectSpecified;
    }

    public class VirtualDiskFlatVer1BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string diskMode;
        public string contentId;
        public VirtualDiskFlatVer1BackingInfo parent;
    }

    public class VirtualDiskFlatVer2BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string diskMode;
        public bool thinProvisioned;
        public bool thinProvisionedSpecified;
        public bool eagerlyScrub;
        public bool eagerlyScrubSpecified;
        public string uuid;
        public string contentId;
        public string changeId;
        public VirtualDiskFlatVer2BackingInfo parent;
    }

    public class VirtualDiskSparseVer2BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string diskMode;
        public string uuid;
        public string contentId;
        public string changeId;
        public VirtualDiskSparseVer2BackingInfo parent;
    }

    public class VirtualDiskRawDiskMappingVer1BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string lunUuid;
        public string deviceName;
        public string compatibilityMode;
        public string diskMode;
        public string uuid;
        public string contentId;
        public string changeId;
        public VirtualDiskRawDiskMappingVer1BackingInfo parent;
    }

    public class VirtualCdromAtapiBackingInfo : VirtualDeviceDeviceBackingInfo
    {
    }

    public class VirtualFloppyDeviceBackingInfo : VirtualDeviceDeviceBackingInfo
    {
    }

    public class VirtualEthernetCardNetworkBackingInfo : VirtualDeviceDeviceBackingInfo
    {
        public ManagedObjectReference network;
    }

    /// <summary>
    /// The vim25 VirtualDeviceConnectInfo also carries a status field, which this stub lacks.
    /// </summary>
    public class VirtualDeviceConnectInfo : DynamicData
    {
        public bool startConnected;
        public bool allowGuestControl;
        public bool connected;
    }

    public class VirtualDevice : DynamicData
    {
        public int key;
        public Description deviceInfo;
        public VirtualDeviceBackingInfo backing;
        public VirtualDeviceConnectInfo connectable;
        public int controllerKey;
        public bool controllerKeySpecified;
        public int unitNumber;
        public bool unitNumberSpecified;
    }

    public class VirtualDisk : VirtualDevice
    {
        public long capacityInKB;
        public long capacityInBytes;
        public bool capacityInBytesSpecified;
    }

    public class VirtualController : VirtualDevice
    {
        public int busNumber;
        public int[] device;
    }

    public class VirtualIDEController : VirtualController
    {
    }

    public enum VirtualSCSISharing
    {
        noSharing,
        virtualSharing,
        physicalSharing
    }

    public class VirtualSCSIController : VirtualController
    {
        public VirtualSCSISharing sharedBus;
    }

    public class VirtualBusLogicController : VirtualSCSIController
    {
    }

    public class VirtualLsiLogicController : VirtualSCSIController
    {
    }

    public class VirtualLsiLogicSASController : VirtualSCSIController
    {
    }

    public class ParaVirtualSCSIController : VirtualSCSIController
    {
    }

    public class VirtualNVMEController : VirtualController
    {
    }

    public class VirtualCdrom : VirtualDevice
    {
    }

    public class VirtualFloppy : VirtualDevice
    {
    }

    public class VirtualEthernetCard : VirtualDevice
    {
        public string addressType;
        public string macAddress;
    }

    public class VirtualE1000 : VirtualEthernetCard
    {
    }

    public class VirtualE1000e : VirtualEthernetCard
    {
    }

    public class VirtualPCNet32 : VirtualEthernetCard
    {
    }

    public class VirtualVmxnet : VirtualEthernetCard
    {
    }

    public class VirtualVmxnet2 : VirtualVmxnet
    {
    }

    public class VirtualVmxnet3 : VirtualVmxnet
    {
    }

    public enum VirtualDeviceConfigSpecOperation
    {
        add,
        remove,
        edit
    }

    public enum VirtualDeviceConfigSpecFileOperation
    {
        create,
        destroy,
        replace
    }

    public class VirtualMachineProfileSpec : DynamicData
    {
    }

    public class VirtualMachineDefinedProfileSpec : VirtualMachineProfileSpec
    {
        public string profileId;
    }

    public class VirtualMachineEmptyProfileSpec : VirtualMachineProfileSpec
    {
    }

    public class VirtualDeviceConfigSpec : DynamicData
    {
        public VirtualDeviceConfigSpecOperation operation;
        public bool operationSpecified;
        public VirtualDeviceConfigSpecFileOperation fileOperation;
        public bool fileOperationSpecified;
        public VirtualDevice device;
        public VirtualMachineProfileSpec[] profile;
    }
}
