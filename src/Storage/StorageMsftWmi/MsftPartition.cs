/*
 * Wraps one partition as a snapshot of its properties, with operations forwarded to the shared
 * provider. Online, drive-letter and access-path state is kept locally and updated after the
 * matching provider call returns, so the object reflects its own changes. Removing the
 * drive-letter access path also clears DriveLetter and HasDriveLetter, which is how
 * RemoveDriveLetter works. Volume data is not cached: GetVolume and GetPartitionSummary ask the
 * provider each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Implementation.Storage.StorageMsftWmi
{
    public class MsftPartition : MsftObject, IMsftPartition
    {
        /// <summary>
        /// This object's own copy of the access paths, changed only by AddAccessPath and
        /// RemoveAccessPath.
        /// </summary>
        private readonly IList<string> _accessPaths;

        internal MsftPartition(
            IMsftStorageObjectsProvider provider,
            string managementObjectPath,
            IMsftDisk disk,
            ulong size,
            uint partitionNumber,
            string driveLetter,
            string mbrType,
            string gptType,
            IEnumerable<string> accessPaths,
            bool hasDriveLetter,
            bool isOnline,
            ulong offset,
            bool isActive,
            bool isBoot,
            string guid)
            : base(provider, managementObjectPath)
        {
            Disk = disk;
            Size = size;
            PartitionNumber = partitionNumber;
            DriveLetter = driveLetter;
            MbrType = mbrType;
            GptType = gptType;
            HasDriveLetter = hasDriveLetter;
            IsOnline = isOnline;
            Offset = offset;
            IsActive = isActive;
            IsBoot = isBoot;
            Guid = guid;
            // Copied so that later changes to the caller's sequence do not show up here; null
            // becomes an empty list.
            _accessPaths = accessPaths == null ? new List<string>() : accessPaths.ToList();
        }

        public IMsftDisk Disk { get; private set; }
        public ulong Size { get; private set; }
        public uint PartitionNumber { get; private set; }
        public string DriveLetter { get; private set; }
        public string MbrType { get; private set; }
        public string GptType { get; private set; }
        public IEnumerable<string> AccessPaths
        {
            get
            {
                // Returns a copy, so callers cannot edit the internal list.
                return new List<string>(_accessPaths);
            }
        }
        public bool HasDriveLetter { get; private set; }
        public bool IsOnline { get; private set; }
        public ulong Offset { get; private set; }
        public bool IsActive { get; private set; }
        public bool IsBoot { get; private set; }
        public string Guid { get; private set; }

        public IMsftVolume GetVolume()
        {
            // The first volume the provider reports, or null when there is none.
            return MsftProvider.GetVolumesOnPartition(this).FirstOrDefault();
        }

        public void BringOnline()
        {
            // If the partition is already online, returns without calling the provider, so
            // repeated calls make only one request.
            if (IsOnline)
            {
                return;
            }

            MsftProvider.BringPartitionOnline(this);
            IsOnline = true;
        }

        public void AddAccessPath(string accessPath)
        {
            MsftProvider.AddPartitionAccessPath(this, accessPath);
            // Added locally only after the provider call returns, and only once, so adding the
            // same path twice keeps a single entry.
            if(!_accessPaths.Contains(accessPath))
                _accessPaths.Add(accessPath);
        }

        public void RemoveAccessPath(string accessPath)
        {
            // Computed before anything changes: DriveLetter E gives E:\. It is null when there is
            // no letter, which skips the clearing step below.
            string driveLetterAccessPath = HasDriveLetter ? (DriveLetter + @":\") : null;
            MsftProvider.RemovePartitionAccessPath(this, accessPath);
            // The list lookup is an exact string match, while the drive-letter comparison below
            // ignores case.
            if (_accessPaths.Contains(accessPath))
                _accessPaths.Remove(accessPath);

            // If driveletter is removed
            if (!string.IsNullOrEmpty(driveLetterAccessPath) &&
                string.Equals(accessPath, driveLetterAccessPath, StringComparison.OrdinalIgnoreCase))
            {
                DriveLetter = null;
                HasDriveLetter = false;
            }
        }

        public string AssignDriveLetter()
        {
            if (HasDriveLetter)
            {
                return DriveLetter;
            }

            // The letter the provider picks is cached, so later calls return it without another
            // provider request.
            DriveLetter = MsftProvider.AssignPartitionDriveLetter(this);
            HasDriveLetter = true;
            return DriveLetter;
        }

        public void RemoveDriveLetter()
        {
            if(HasDriveLetter)
            {
                // Builds the same E:\ form that RemoveAccessPath compares against, so that call
                // also clears the cached letter.
                string volumeAccessPath = DriveLetter + @":\";
                RemoveAccessPath(volumeAccessPath);
            }
        }        

        public void DisableDefaultDriveLetter()
        {
            MsftProvider.DisablePartitionDefaultDriveLetter(this);
        }

        public MsftPartitionSummary GetPartitionSummary()
        {
            IMsftVolume volume = GetVolume();
            // A partition with no volume gets a null VolumeSummary.
            MsftVolumeSummary volumeSummary = volume == null ? null : volume.GetVolumeSummary();

            MsftPartitionSummary partitionSummary = new MsftPartitionSummary
            {
                DiskNumber = Disk.DiskNumber,
                DriveLetter = DriveLetter,
                GptType = GptType,
                HasDriveLetter = HasDriveLetter,
                IsOnline = IsOnline,
                MbrType = MbrType,
                Offset = Offset,               
                PartitionNumber = PartitionNumber,                
                Size = Size,
                VolumeSummary = volumeSummary
            };

            partitionSummary.AccessPaths.AddRange(AccessPaths);            
            return partitionSummary;
        }
    }
}
