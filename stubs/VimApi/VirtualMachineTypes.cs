// Stand-in for the virtual machine data objects of VMware's vim25 SOAP client (VimApi):
// configuration, runtime, summary, snapshots, guest and storage information, as plain classes
// with the WSDL's field names.
using System;

namespace VimApi
{
    public enum VirtualMachinePowerState
    {
        poweredOff,
        poweredOn,
        suspended
    }

    public enum VirtualMachineConnectionState
    {
        connected,
        disconnected,
        orphaned,
        inaccessible,
        invalid
    }

    public enum VirtualMachineToolsStatus
    {
        toolsNotInstalled,
        toolsNotRunning,
        toolsOld,
        toolsOk
    }

    public class VirtualMachineFileInfo : DynamicData
    {
        public string vmPathName;
        public string snapshotDirectory;
        public string suspendDirectory;
        public string logDirectory;
    }

    public class VirtualMachineFlagInfo : DynamicData
    {
        public bool diskUuidEnabled;
        public bool diskUuidEnabledSpecified;
    }

    public class VirtualMachineBootOptions : DynamicData
    {
        public bool efiSecureBootEnabled;
        public bool efiSecureBootEnabledSpecified;
    }

    public class VirtualMachineConfigSpec : DynamicData
    {
        public string name;
        public string version;
        public string uuid;
        public string locationId;
        public string guestId;
        public VirtualMachineFileInfo files;
        public VirtualMachineFlagInfo flags;
        public int numCPUs;
        /// <summary>
        /// In the generated vim25 client, numCPUsSpecified and the other ...Specified fields tell
        /// XmlSerializer whether to send the value beside them. With no serializer here, they
        /// matter only to code that sets or checks them.
        /// </summary>
        public bool numCPUsSpecified;
        public int numCoresPerSocket;
        public bool numCoresPerSocketSpecified;
        public long memoryMB;
        public bool memoryMBSpecified;
        public bool changeTrackingEnabled;
        public bool changeTrackingEnabledSpecified;
        public VirtualDeviceConfigSpec[] deviceChange;
        public OptionValue[] extraConfig;
        public string firmware;
        public VirtualMachineBootOptions bootOptions;
        public VirtualMachineProfileSpec[] vmProfile;
    }

    public class VirtualHardware : DynamicData
    {
        public int numCPU;
        public int numCoresPerSocket;
        public int memoryMB;
        public VirtualDevice[] device;
    }

    public class ToolsConfigInfo : DynamicData
    {
        public int toolsVersion;
    }

    public class VirtualMachineConfigInfo : DynamicData
    {
        public string name;
        public string guestFullName;
        public string guestId;
        public string version;
        public string uuid;
        public string locationId;
        public bool template;
        public bool changeTrackingEnabled;
        public string firmware;
        public VirtualMachineFileInfo files;
        public ToolsConfigInfo tools;
        public VirtualHardware hardware;
        public OptionValue[] extraConfig;
    }

    public class ChoiceOption : DynamicData
    {
        public ElementDescription[] choiceInfo;
        public int defaultIndex;
        public bool defaultIndexSpecified;
    }

    public class VirtualMachineQuestionInfo : DynamicData
    {
        public string id;
        public string text;
        public ChoiceOption choice;
    }

    /// <summary>
    /// The vim25 VirtualMachineRuntimeInfo has many more properties, such as bootTime and
    /// maxMemoryUsage. Only these five exist here.
    /// </summary>
    public class VirtualMachineRuntimeInfo : DynamicData
    {
        public ManagedObjectReference host;
        public VirtualMachineConnectionState connectionState;
        public VirtualMachinePowerState powerState;
        public bool consolidationNeeded;
        public VirtualMachineQuestionInfo question;
    }

    public class VirtualMachineGuestSummary : DynamicData
    {
        public string guestFullName;
        public VirtualMachineToolsStatus toolsStatus;
        public string hostName;
        public string ipAddress;
    }

    public class VirtualMachineConfigSummary : DynamicData
    {
        public string name;
        public string vmPathName;
        public string uuid;
    }

    /// <summary>
    /// vim25 adds unshared and timestamp to this summary. Here only committed and uncommitted
    /// exist.
    /// </summary>
    public class VirtualMachineStorageSummary : DynamicData
    {
        public long committed;
        public long uncommitted;
    }

    public class VirtualMachineSummary : DynamicData
    {
        public ManagedObjectReference vm;
        public VirtualMachineRuntimeInfo runtime;
        public VirtualMachineGuestSummary guest;
        public VirtualMachineConfigSummary config;
        public VirtualMachineStorageSummary storage;
    }

    public class VirtualMachineUsageOnDatastore : DynamicData
    {
        public ManagedObjectReference datastore;
        public long committed;
        public long uncommitted;
    }

    public class VirtualMachineStorageInfo : DynamicData
    {
        public VirtualMachineUsageOnDatastore[] perDatastoreUsage;
        public DateTime timestamp;
    }

    public class VirtualMachineSnapshotTree : DynamicData
    {
        public ManagedObjectReference snapshot;
        public ManagedObjectReference vm;
        public string name;
        public string description;
        public DateTime createTime;
        public bool quiesced;
        public VirtualMachineSnapshotTree[] childSnapshotList;
    }

    public class VirtualMachineSnapshotInfo : DynamicData
    {
        public ManagedObjectReference currentSnapshot;
        public VirtualMachineSnapshotTree[] rootSnapshotList;
    }

    public class GuestNicInfo : DynamicData
    {
        public string network;
        public string[] ipAddress;
        public string macAddress;
        public bool connected;
    }

    public class GuestInfo : DynamicData
    {
        public VirtualMachineToolsStatus toolsStatus;
        public string guestFullName;
        public string hostName;
        public string ipAddress;
        public GuestNicInfo[] net;
    }

    public class VirtualMachineGuestQuiesceSpec : DynamicData
    {
    }

    public class VirtualMachineWindowsQuiesceSpec : VirtualMachineGuestQuiesceSpec
    {
        public int vssBackupType;
        public bool vssBackupTypeSpecified;
    }

    public class DiskChangeExtent : DynamicData
    {
        public long start;
        public long length;
    }

    public class DiskChangeInfo : DynamicData
    {
        public long startOffset;
        public long length;
        public DiskChangeExtent[] changedArea;
    }

    public class NetworkSummary : DynamicData
    {
        public ManagedObjectReference network;
        public string name;
        public bool accessible;
    }

    public class VirtualMachineNetworkInfo : DynamicData
    {
        public NetworkSummary network;
    }

    public class ConfigTarget : DynamicData
    {
        public VirtualMachineNetworkInfo[] network;
    }

    public class VirtualMachineConfigOption : DynamicData
    {
        public string version;
        public VirtualDevice[] defaultDevice;
    }

    public class VirtualMachineConfigOptionDescriptor : DynamicData
    {
        public string key;
        public string description;
        public bool createSupported;
        public bool defaultConfigOption;
    }
}
