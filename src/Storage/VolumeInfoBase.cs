/*
 * Describes a Windows volume by reading its identity, mount points, label, drive type and disk
 * extents through an IWin32 wrapper, and by matching disk partition tables against those extents.
 * A derived class constructs it with a volume name, then calls CollectBaseVolumeInfo to fill the
 * properties and extents, and then UpdatePartitionInfo to attach the partitions those extents lie
 * in. IsSimple, IsSystem, DriveType and the boot-indicator checks all read that stored state, so
 * those calls must come first. The system volume's device name is looked up once through WMI's
 * BcdStore class when the type is initialized. IsSystem uses that name when it is known and falls
 * back to partition-table checks when it is not.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Storage.Win32Api;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Common.Implementation.WmiApi;
using Replay.Logging;

namespace Replay.Common.Implementation.Storage
{
    public abstract class VolumeInfoBase : IVolumeInfo
    {
        private readonly IWin32 _win32;
        private BasicVolumeGeneralInfo _basicVolumeGeneralInfo;
        private IVolumeDiskExtents _volumeDiskExtents;

        /// <summary>
        /// Maps a disk number to the partitions on that disk that hold one of this volume's
        /// extents. It starts empty, so the partition-based checks return false until
        /// UpdatePartitionInfo adds entries.
        /// </summary>
        private Dictionary<uint, List<PartitionInfo>> _partitionInfos = new Dictionary<uint, List<PartitionInfo>>();

        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors",
            Justification = "This is an abstract base class in which the virtual methods are meant to be overridden.")]
        protected VolumeInfoBase(string name, IWin32 win32)
        {
            Name = name;
            _win32 = win32;
        }

        #region IVolumeInfo Members

        public virtual string Name { get; protected set; }
        public virtual string DeviceName { get; protected set; }
        public virtual long SerialNumber { get; protected set; }
        public virtual string PrimaryMountPoint { get; protected set; }
        public IEnumerable<string> AccessPaths { get; protected set; }
        public virtual string Label { get; protected set; }
        public virtual UInt64 Capacity { get; protected set; }
        public virtual UInt64 FreeSpace { get; protected set; }
        public virtual UInt64 AllocationUnitSize { get; protected set; }
        public virtual UInt32 TotalAllocationUnits { get; protected set; }
        public virtual UInt32 AvailableAllocationUnits { get; protected set; }

        public virtual bool IsBoot
        {
            get { return DoesVolumeContainSystem(); }
        }

        public virtual bool IsSystem
        {
            get
            {
                // When the WMI lookup gave a device path such as \Device\HarddiskVolume1, the
                // answer is a case-insensitive match against DeviceName, and the partition checks
                // below are skipped.
                if (!string.IsNullOrEmpty(_systemVolumeName))
                {
                    return string.Compare(_systemVolumeName, DeviceName, StringComparison.OrdinalIgnoreCase) == 0;
                }
                else
                {
                    // The fallback applies only when every matched partition is on disk 0. A
                    // volume with no recorded partitions, or one spanning several disks, is
                    // reported as not system.
                    if (_partitionInfos.Count == 1 && _partitionInfos.Keys.Single() == 0)
                    {
                        //mbr
                        if (_partitionInfos[0].First().PartitionStyle == PartitionStyle.MasterBootRecord)
                        {
                            //strictly speaking there may be a need for greping the registry for the following value:
                            // HKEY_LOCAL_MACHINE\System\CurrentControlSet\SystemBootDevice
                            //but the result should be the same as if the boot indicator is set, the question is which one
                            //was first among weird boot disks

                            if (DoesVolumeHaveBootIndicator())
                            {
                                return true;
                            }
                        }
                        else
                        {
                            //gpt
                            if (_partitionInfos[0].First().PartitionNumber == 1)
                            {
                                // On GPT, partition number 1 on disk 0 still has to pass the type
                                // and attribute test in DoesVolumeHaveBootIndicator.
                                if (DoesVolumeHaveBootIndicator())
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    return false;
                }
            }
        }

        public virtual bool IsSimple
        {
            // Reads the extents stored by CollectBaseVolumeInfo or the VolumeDiskExtents setter;
            // the field is null before either runs.
            get
            {
                //if the numbers of extents is different than one the partition is not a simple one
                return _volumeDiskExtents.DiskExtents.Count == 1;
            }
        }

        public virtual bool IsMount { get; protected set; }

        public virtual Replay.Common.Contracts.Win32Api.NativeTypes.DriveType DriveType
        {
            // Reads the general info stored by CollectBaseVolumeInfo, so it is only available
            // after that call.
            get { return _basicVolumeGeneralInfo.DriveType; }
            protected set { _basicVolumeGeneralInfo.DriveType = value; }
        }

        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly",
            Justification = "This is only settable by derived classes")]
        public virtual ICollection<UInt32> DisksNumbers { get; protected set; }

        public virtual IVolumeDiskExtents DiskExtents
        {
            get { return _volumeDiskExtents; }
        }

        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures",
            Justification = "Nah, it's fine like this")]
        public virtual Dictionary<uint, List<PartitionInfo>> PartitionInfo
        {
            get { return _partitionInfos; }
        }

        public bool HasBootIndicator
        {
            get { return DoesVolumeHaveBootIndicator(); }
        }

        #endregion

        protected internal IVolumeDiskExtents VolumeDiskExtents
        {
            get { return _volumeDiskExtents; }
            set { _volumeDiskExtents = value; }
        }

        protected internal VolumeGeneralInfo VolumeGeneralInfo
        {
            get { return _basicVolumeGeneralInfo.VolumeGeneralInfo; }
            set { _basicVolumeGeneralInfo.VolumeGeneralInfo = value; }
        }

        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly",
            Justification = "This is only settable by derived classes")]
        protected internal Dictionary<uint, List<PartitionInfo>> PartitionInfos
        {
            get { return _partitionInfos; }
            set { _partitionInfos = value; }
        }

        protected internal IWin32 Win32
        {
            get { return _win32; }
        }

        public virtual void UpdatePartitionInfo(IEnumerable<PartitionInfo> partitions)
        {
            // A null sequence leaves the map unchanged. Extents must already be set, because each
            // partition is tested against them.
            if (partitions != null)
            {
                foreach (var partition in partitions)
                {
                    // An extent belongs to a partition when its start lies in [start, start +
                    // length). For example, a partition at 1048576 with length 104857600 claims
                    // extents starting from 1048576 up to 105906175. The map key is the extent's
                    // disk number. Entries are appended, so a repeat call adds the same partitions
                    // again.
                    foreach (var extent in _volumeDiskExtents.DiskExtents)
                    {
                        //search for every partition from disk partition table in volume disk extents
                        if (partition.StartingOffset <= extent.StartingOffset &&
                            extent.StartingOffset < partition.StartingOffset + partition.PartitionLength)
                        {
                            if (_partitionInfos.ContainsKey(extent.DiskNumber))
                            {
                                _partitionInfos[extent.DiskNumber].Add(partition);
                            }
                            else
                            {
                                //haven't added that disk yet add it
                                _partitionInfos.Add(extent.DiskNumber,
                                    new List<PartitionInfo>() { partition });
                            }
                        }
                    }
                }
            }
        }

        public virtual IVolumePhysicalOffsets TranslateLogicalRangeToPhysical(VolumeLogicalOffset volumeLogicalOffset)
        {
            // Delegates to Win32 with this volume's name; the logical-to-physical mapping is done
            // there.
            return Win32.GetVolumePhysicalOffsets(Name, volumeLogicalOffset);
        }

        public virtual VolumeLogicalOffset GetVolumeLogicalOffsets(VolumePhysicalOffset physicalOffsetBytes)
        {
            return Win32.GetVolumeLogicalOffsets(Name, physicalOffsetBytes);
        }

        protected virtual void CollectBaseVolumeInfo(BasicVolumeGeneralInfo basicVolumeGeneralInfo)
        {
            // Info supplied by the caller is used as is; a null argument makes the general info
            // and drive type be queried from Win32 for this volume's name.
            if (basicVolumeGeneralInfo != null)
            {
                _basicVolumeGeneralInfo = basicVolumeGeneralInfo;
            }
            else
            {
                _basicVolumeGeneralInfo = new BasicVolumeGeneralInfo
                {
                    VolumeGeneralInfo = Win32.GetVolumeGeneralInformation(Name),
                    DriveType = Win32.GetVolumeType(Name)
                };
            }

            DeviceName = Win32.GetVolumeDeviceName(Name);

            PrimaryMountPoint = Win32.GetVolumeMountPoint(new VolumeName(Name));
            AccessPaths = Win32.GetVolumeMountPoints(new VolumeName(Name));

            IsMount = true;

            //1)when there is only one disk in the layout the volume is simple
            _volumeDiskExtents = Win32.GetVolumeDiskExtents(Name);

            // Must come after _basicVolumeGeneralInfo is assigned above, because the label is read
            // from it.
            Label = _basicVolumeGeneralInfo.VolumeGeneralInfo.Label;

            //if the DiskExtents's counts is equal to 1 it means the volume is on a single partition (it's a simple volume).
            //Otherwise this isn't a simple volume.
            DisksNumbers = new List<UInt32>();
            // Several extents can share a disk, so numbers are deduplicated in order of first
            // appearance. For example, extents on disks 0, 0 and 1 give [0, 1].
            foreach (var extent in _volumeDiskExtents.DiskExtents)
            {
                if (!DisksNumbers.Contains(extent.DiskNumber))
                    DisksNumbers.Add(extent.DiskNumber);
            }
        }

        protected virtual bool DoesVolumeContainSystem()
        {
            // For example, a system directory of C:\Windows\system32 has root C:\, and the volume
            // matches only if PrimaryMountPoint is exactly that string; the comparison is
            // case-sensitive.
            string systemDir = Environment.SystemDirectory;

            return Path.GetPathRoot(systemDir) == PrimaryMountPoint;
        }

        protected virtual bool DoesVolumeHaveBootIndicator()
        {
            if (_partitionInfos.Any())
            {
                // Only the first partition of the first disk list in the map is tested.
                var partInfo = _partitionInfos.First().Value.First();

                if (partInfo.PartitionStyle == PartitionStyle.MasterBootRecord)
                    return (partInfo as PartitionInfoMbr).BootIndicator;

                if (partInfo.PartitionStyle == PartitionStyle.GuidPartitionTable)
                {
                    PartitionInfoGpt gpt = partInfo as PartitionInfoGpt;
                    // EFI System partitions qualify when the platform-required, hidden and
                    // read-only bits are all clear; other bits are not checked. For example,
                    // Attributes 0x8000000000000000 (no drive letter) still gives true. A BIOS
                    // boot partition qualifies whatever its attributes.
                    return ((gpt.PartitionType == GptPartitionType.PartitionSystem) &&
                          ((gpt.Attributes & GptPartitionType.GptAttributePlatformRequired) == 0) &&
                          ((gpt.Attributes & GptPartitionType.GptBasicDataAttributeHidden) == 0) &&
                          ((gpt.Attributes & GptPartitionType.GptBasicDataAttributeReadOnly) == 0))
                           || gpt.PartitionType == GptPartitionType.PartitionBiosBoot;
                }
            }

            return false;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "This method should not throw any exception because it's called in the static constructor")]
        private static string GetSystemVolumeName()
        {
            try
            {
                Wmi wmi = new Wmi(@"root\WMI", AuthenticationLevel.Default);
                ManagementClass bcdStoreClass = wmi.CreateManagementClass("BcdStore", new Dictionary<string, object>());
                object[] args = new object[1];

                // GetSystemPartition writes its output parameter into args[0], which is read once
                // the call reports success.
                bool success = (bool)bcdStoreClass.InvokeMethod("GetSystemPartition", args);

                if (success)
                {
                    string systemVolume = (string)args[0];
                    // Keeps only the leading \Device\HarddiskVolumeN part. For example,
                    // \Device\HarddiskVolume2\foo yields \Device\HarddiskVolume2, which can then
                    // be compared with DeviceName.
                    Regex diskRegex = new Regex(@"^(\\Device\\HarddiskVolume[0-9]+)", RegexOptions.IgnoreCase);
                    var harddiskRegex = diskRegex.Match(systemVolume);

                    if (harddiskRegex.Success)
                    {
                        return harddiskRegex.Value;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed, so type initialization does not throw and
                // IsSystem uses the partition fallback.
                _logger.WarnException(e, "Error occurred while determining system volume via wmi");
            }
            return string.Empty;
        }

        /// <summary>
        /// Declared before _systemVolumeName because static initializers run in textual order, and
        /// GetSystemVolumeName needs the logger in its catch block.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// An empty value means the WMI lookup failed or returned no matching path.
        /// </summary>
        private static readonly string _systemVolumeName = GetSystemVolumeName();
    }
}
