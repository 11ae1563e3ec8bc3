namespace Replay.Common.Implementation.WmiApi
{
    using System.CodeDom.Compiler;
    using System.ComponentModel.DataAnnotations;

    using Miverex.Common.Contracts.Resources;

    /*
     * definitions from http://msdn.microsoft.com/en-us/library/hh850101%28v=vs.85%29.aspx
     */

    /// <summary>
    ///     Wrappers for constant strings used in WMI calls.
    /// </summary>
    [GeneratedCode("Manually", "N/A")]
    public static class WmiDefinitions
    {
        public static class JobState
        {
            public const ushort New = 2;
            public const ushort Starting = 3;
            public const ushort Running = 4;
            public const ushort Suspended = 5;
            public const ushort ShuttingDown = 6;
            public const ushort Completed = 7;
            public const ushort Terminated = 8;
            public const ushort Killed = 9;
            public const ushort Exception = 10;
            public const ushort Service = 11;

            public const ushort CompletedWithWarnings = 32768;
        }

        public static class JobType
        {
            public const ushort MergingVhdDisks =  50 ;
        }

        public static class ResourceSubtype
        {
            public const string ParallelSCSIHBA = "Microsoft Synthetic SCSI Controller";

            public const string IDEController = "Microsoft Emulated IDE Controller";

            public const string DiskSynthetic = "Microsoft Synthetic Disk Drive";

            public const string DVDSynthetic = "Microsoft Synthetic DVD Drive";

            public const string EthernetSynthetic = "Microsoft Synthetic Ethernet Port";

            public const string DVDLogical = "Microsoft Virtual CD/DVD Disk";

            public const string VHD = "Microsoft Virtual Hard Disk";

            public const string IDEControllerWmiV2 = "Microsoft:Hyper-V:Emulated IDE Controller";

            public const string ScsiHBAWmiV2 = "Microsoft:Hyper-V:Synthetic SCSI Controller";

            public const string SyntheticEthernetWmiV2 = "Microsoft:Hyper-V:Synthetic Ethernet Port";

            public const string SyntheticDVDWmiV2 = "Microsoft:Hyper-V:Synthetic DVD Drive";

            public const string SyntheticDiskWmiV2 = "Microsoft:Hyper-V:Synthetic Disk Drive";

            public const string CDDVDWmiV2 = "Microsoft:Hyper-V:Virtual CD/DVD Disk";

            public const string EthernetConnectionWmiV2 = "Microsoft:Hyper-V:Ethernet Connection";

            public const string EmulatedIdeControllerMsType = "Microsoft:Hyper-V:Emulated IDE Controller";

            public const string SyntheticScsiControllerMsType = "Microsoft:Hyper-V:Synthetic SCSI Controller";

            public const string SyntheticEthernetPortMsType = "Microsoft:Hyper-V:Synthetic Ethernet Port";
        }

        public static class ResourceType
        {
            public const ushort Other = 1;

            public const ushort IDEController = 5;

            public const ushort ParallelSCSIHBA = 6;

            public const ushort EthernetAdapter = 10;

            public const ushort DVDdrive = 16;

            public const ushort StorageExtent = 21;

            public const ushort Disk = 22;

            // On Windows 8, the resource type code changed.

            public const ushort SyntheticDVDWmiV2 = 16;

            public const ushort SyntheticDiskWmiV2 = 17;

            public const ushort CDDVDWmiV2 = 31;

            public const ushort EthernetConnection = 33;

            public const ushort IdeController = 5;

            public const ushort ScsiController = 6;

            public const ushort EthernetPort = 10;

            public const ushort DvdDrive = 16;

            /// <summary>A virtual hard disk or ISO image (Logical Disk).</summary>
            public const ushort VirtualDiskOrIso = 31;
        }

        /// <summary>
        ///     Values from http://msdn.microsoft.com/en-us/library/c1eeac3d-0737-409b-8e2e-544e9cbc81ec
        /// </summary>
        public enum ReturnCode : ushort
        {
            [Display(Name = "WMI_ReturnCode_Completed", ResourceType = typeof(EnumLocalization))]
            Completed = 0,

            [Display(Name = "WMI_ReturnCode_Started", ResourceType = typeof(EnumLocalization))]
            Started = 4096,

            [Display(Name = "WMI_ReturnCode_Failed", ResourceType = typeof(EnumLocalization))]
            Failed = 32768,

            [Display(Name = "WMI_ReturnCode_AccessDenied", ResourceType = typeof(EnumLocalization))]
            AccessDenied = 32768 + 1,

            [Display(Name = "WMI_ReturnCode_NotSupported", ResourceType = typeof(EnumLocalization))]
            NotSupported = 32768 + 2,

            [Display(Name = "WMI_ReturnCode_StatusIsUnknown", ResourceType = typeof(EnumLocalization))]
            Unknown = 32768 + 3,

            [Display(Name = "WMI_ReturnCode_Timeout", ResourceType = typeof(EnumLocalization))]
            Timeout = 32768 + 4,

            [Display(Name = "WMI_ReturnCode_InvalidParameter", ResourceType = typeof(EnumLocalization))]
            InvalidParameter = 32768 + 5,

            [Display(Name = "WMI_ReturnCode_SystemInUse", ResourceType = typeof(EnumLocalization))]
            SystemInUse = 32768 + 6,

            [Display(Name = "WMI_ReturnCode_InvalidState", ResourceType = typeof(EnumLocalization))]
            InvalidState = 32768 + 7,

            [Display(Name = "WMI_ReturnCode_IncorrectDataType", ResourceType = typeof(EnumLocalization))]
            IncorrectDataType = 32768 + 8,

            [Display(Name = "WMI_ReturnCode_SystemNotAvailable", ResourceType = typeof(EnumLocalization))]
            SystemNotAvailable = 32768 + 9,

            [Display(Name = "WMI_ReturnCode_OutofMemory", ResourceType = typeof(EnumLocalization))]
            OutofMemory = 32768 + 10
        }

        public enum ValueRole
        {
            Default = 0,
            Minimum = 1,
            Maximum = 2,
            Increment = 3
        }

        public enum VirtualMachineState : ushort
        {
            Unknown = 0,
            Enabled = 2,
            Disabled = 3,
            Paused = 32768,
            Suspended = 32769,
            Starting = 32770,
            Snapshotting = 32771,
            Saving = 32773,
            Stopping = 32774,
            Pausing = 32776,
            Resuming = 32777
        }

        /// <summary>
        ///     Msvm_MemorySettingData: the class of a machine's memory setting.
        /// </summary>
        public const string MemorySettingData = "Msvm_MemorySettingData";

        /// <summary>
        ///     Msvm_ProcessorSettingData: the class of a machine's processor setting.
        /// </summary>
        public const string ProcessorSettingData = "Msvm_ProcessorSettingData";

        /// <summary>
        ///     Classes of the Hyper-V v2 namespace (root\virtualization\v2).
        /// </summary>
        public static class WmiObject
        {
            public const string AffectedJobElement = "Msvm_AffectedJobElement";
            public const string SnapshotOfVirtualSystem = "Msvm_SnapshotOfVirtualSystem";
            public const string StorageAllocationSettingData = "Msvm_StorageAllocationSettingData";
            public const string SyntheticEthernetPortSettingData = "Msvm_SyntheticEthernetPortSettingData";
            public const string VirtualEthernetSwitch = "Msvm_VirtualEthernetSwitch";
            public const string VirtualSystemSettingData = "Msvm_VirtualSystemSettingData";
            public const string VirtualSystemSnapshotService = "Msvm_VirtualSystemSnapshotService";
        }

        /// <summary>
        ///     Property and method parameter names of the Hyper-V v2 classes.
        /// </summary>
        public static class WmiProperty
        {
            public const string AddressOnParent = "AddressOnParent";
            public const string AffectedConfiguration = "AffectedConfiguration";
            public const string AffectedSnapshot = "AffectedSnapshot";
            public const string AffectedSystem = "AffectedSystem";
            public const string BootOrder = "BootOrder";
            public const string ChassisAssetTag = "ChassisAssetTag";
            public const string ConfigurationDataRoot = "ConfigurationDataRoot";
            public const string Connection = "Connection";
            public const string Description = "Description";
            public const string ElementName = "ElementName";
            public const string InstanceId = "InstanceID";
            public const string Job = "Job";
            public const string Name = "Name";
            public const string Notes = "Notes";
            public const string Parent = "Parent";
            public const string PlannedSystem = "PlannedSystem";
            public const string ReferenceConfiguration = "ReferenceConfiguration";
            public const string ResourceSettings = "ResourceSettings";
            public const string ResultingResourceSettings = "ResultingResourceSettings";
            public const string ResultingSystem = "ResultingSystem";
            public const string StaticMacAddress = "StaticMacAddress";
            public const string SystemSettings = "SystemSettings";
            public const string UserSnapshotType = "UserSnapshotType";
            public const string Version = "Version";
            public const string VirtualQuantity = "VirtualQuantity";
            public const string VirtualSystemIdentifiers = "VirtualSystemIdentifiers";
        }

        /// <summary>
        ///     Methods of Msvm_VirtualSystemManagementService (v2).
        /// </summary>
        public static class VirtualSystemManagementServiceMethod
        {
            public const string AddResourceSettings = "AddResourceSettings";
            public const string DefineSystem = "DefineSystem";
            public const string DestroySystem = "DestroySystem";
            public const string ModifyResourceSettings = "ModifyResourceSettings";
            public const string ModifySystemSettings = "ModifySystemSettings";
            public const string RealizePlannedSystem = "RealizePlannedSystem";
            public const string RemoveResourceSettings = "RemoveResourceSettings";
            public const string ValidatePlannedSystem = "ValidatePlannedSystem";
        }

        /// <summary>
        ///     Methods of Msvm_VirtualSystemSnapshotService (v2).
        /// </summary>
        public static class VirtualSystemSnapshotServiceMethod
        {
            public const string DestroySnapshot = "DestroySnapshot";
        }

        /// <summary>
        ///     Msvm_VirtualSystemSettingData.VirtualSystemType values.
        /// </summary>
        public static class VirtualSystemSettingDataType
        {
            public const string Snapshot = "Microsoft:Hyper-V:Snapshot:Realized";
        }

        /// <summary>
        ///     WQL texts; {0} and {1} are filled in with string.Format.
        /// </summary>
        public static class WqlQuery
        {
            /// <summary>
            ///     Setting data of machine {0} (its Name) of type {1}.
            /// </summary>
            public const string WhereVirtualSystemIdentifiersAndVirtualSystemType =
                "select * from Msvm_VirtualSystemSettingData where VirtualSystemIdentifier = '{0}' and VirtualSystemType = '{1}'";
        }

        /// <summary>
        ///     Boot devices of a generation 1 machine (Msvm_VirtualSystemSettingData.BootOrder).
        /// </summary>
        public enum BootDevice : ushort
        {
            Floppy = 0,
            CdRom = 1,
            HardDisk = 2,
            NetworkAdapter = 3
        }

        public static class VirtualSystemTypeNames
        {
            public const string RealizedSnapshot = "Microsoft:Hyper-V:Snapshot:Realized";
            public const string RealizedVirtualMachine = "Microsoft:Hyper-V:System:Realized";
        }
    }
}
