/*
 * Wraps one disk as a snapshot of its properties taken at construction, and forwards every disk
 * operation to the shared provider inherited from MsftObject. Partition data is not cached, so
 * GetPartitions, GetFirstPartition and GetDiskSummary query the provider on each call. BringOnline
 * and MakeWritable change the matching cached flag only after the provider call returns. If that
 * call throws, the snapshot stays as it was.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.Storage;
using Replay.Common.Implementation.OperatingSystem;

using Replay.Localization.Base.Contracts;

namespace Replay.Common.Implementation.Storage.StorageMsftWmi
{
    public class MsftDisk : MsftObject, IMsftDisk
    {      
        /// <summary>
        /// Internal, so instances are created only within this assembly; every value is stored
        /// exactly as given, with no validation or null checks.
        /// </summary>
        internal MsftDisk(
            IMsftStorageObjectsProvider provider,
            string managementObjectPath,
            uint diskNumber,
            ulong size,
            DiskBusType busType,
            string id,
            bool offline,
            ushort offlineReason,
            bool readOnly,
            string friendlyName,
            string model,
            string uniqueId,
            string serialNumber,
            string guid,
            string location,
            bool isSystem,
            uint signature,
            uint scsiBus,
            uint scsiTargetId)
            : base(provider, managementObjectPath)
        {
            DiskNumber = diskNumber;
            Size = size;
            BusType = busType;
            DiskId = id;
            IsOffline = offline;
            OfflineReason = offlineReason;
            IsReadOnly = readOnly;
            FriendlyName = friendlyName;
            Model = model;
            UniqueId = uniqueId;
            SerialNumber = serialNumber;
            Guid = guid;
            Location = location;
            IsSystem = isSystem;
            Signature = signature;
            ScsiBus = scsiBus;
            ScsiTargetId = scsiTargetId;
        }

        /// <summary>
        /// Values are fixed at construction. Outside the constructor, only BringOnline and
        /// MakeWritable use the private setters, so the other values keep their construction-time
        /// state.
        /// </summary>
        public uint DiskNumber { get; private set; }
        public ulong Size { get; private set; }
        public DiskBusType BusType { get; private set; }
        public string DiskId { get; private set; }
        public bool IsOffline { get; private set; }
        public ushort OfflineReason { get; private set; }
        public bool IsReadOnly { get; private set; }
        public string FriendlyName { get; private set; }
        public string Model { get; private set; }
        public string UniqueId { get; private set; }
        public string SerialNumber { get; private set; }
        public string Guid { get; private set; }
        public string Location { get; private set; }
        public bool IsSystem { get; private set; }
        public uint Signature { get; }
        public uint ScsiBus { get; private set; }
        public uint ScsiTargetId { get; private set; }

        public void Initialize(PartitionStyle partitionStyle)
        {
            MsftProvider.InitializeDisk(this, partitionStyle);
        }
     
        public IMsftPartition CreatePartition(ulong size)
        {
            return MsftProvider.CreatePartition(this, size);
        }    

        public Collection<IMsftPartition> GetPartitions()
        {           
            // Copied into a new list, so each call returns an independent collection; changing it
            // affects neither the provider nor later calls.
            List<IMsftPartition> partitions = MsftProvider.GetOnlinePartitionsOnDisk(this).ToList();
            return new Collection<IMsftPartition>(partitions);
        }

        public IMsftPartition GetFirstPartition()
        {
            // Ordering is by PartitionNumber and the IsOnline filter is applied again on the
            // provider's result. For partitions 3, 1 and 2 where partition 1 is offline, partition
            // 2 is returned.
            var partition = GetPartitions().OrderBy(p => p.PartitionNumber).FirstOrDefault(p => p.IsOnline);
            // A disk with no online partition, including one with no partitions at all, raises an
            // MsftException whose localized message carries the disk number.
            if (partition == null)
            {
                string errorMessage = SafeFormatter.Format(
                    OperatingSystemServiceLocalization.Culture,
                    OperatingSystemServiceLocalization.MsftOnlinePartitionsNotFoundError,
                    DiskNumber);

                throw new MsftException(errorMessage);
            }

            return partition;
        } 
   
        public IMsftPartition CreatePartition(
            bool initialize,
            PartitionStyle partitionStyle,
            ulong size,
            bool useMaximumDiskSize,
            bool makeActive)
        {
            return MsftProvider.CreatePartition(this, initialize, partitionStyle, size, useMaximumDiskSize, makeActive);
        }

        public void BringOnline()
        {
            MsftProvider.BringDiskOnline(this);
            IsOffline = false;
        }

        public void MakeWritable()
        {
            MsftProvider.MakeDiskWritable(this);
            IsReadOnly = false;
        }

        public void Refresh()
        {
            // No property of this object is reassigned here, so cached values such as IsOffline
            // and Size stay as they were.
            MsftProvider.RefreshDisk(this);
        }

        public MsftDiskSummary GetDiskSummary()
        {
            
            // Only bus type, identifiers, number, size, system flag and SCSI position are copied;
            // offline, read-only, names, GUID, location and signature are left out.
            MsftDiskSummary diskSummary = new MsftDiskSummary{
                BusType = BusType,
                DiskId = DiskId,
                DiskNumber = DiskNumber,
                Size = Size,
                UniqueId = UniqueId,
                SerialNumber = SerialNumber,
                IsSystem = IsSystem,
                ScsiBus = ScsiBus,
                ScsiTargetId = ScsiTargetId,                
            };

            foreach (IMsftPartition msftPartition in GetPartitions())
            {
                MsftPartitionSummary msftPartitionSummary = msftPartition.GetPartitionSummary();
                diskSummary.PartitionSummaries.Add(msftPartitionSummary);

                // Partitions without a volume still appear in PartitionSummaries but add nothing
                // to VolumeSummaries. For two partitions where one has no volume, the counts are 2
                // and 1.
                if (msftPartitionSummary.VolumeSummary != null)
                {
                    diskSummary.VolumeSummaries.Add(msftPartitionSummary.VolumeSummary);
                }
            }

            return diskSummary;
        }
    }
}
