namespace Replay.Common.Implementation.Appliance.Virtual
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;

    using Contracts.Appliance;
    using Contracts.Appliance.Virtual.StorageLocations;
    using Contracts.Appliance.Virtual.StorageMetadata;
    using Contracts.Storage;
    using Contracts.Virtualization;
    using Localization.Base.Contracts;
    using Virtualization.HyperV.HyperVAgent;
    using Virtualization.Vhd;

    /// <summary>
    /// Builds the disk summary for a Hyper-V appliance VM, grouping attached disks by registered
    /// storage folder and reporting the rest as orphaned.
    /// </summary>
    public class HyperVVirtualApplianceDiskProvider : IHyperVVirtualApplianceDiskProvider
    {
        private readonly IVhdVirtualDiskFactory _vhdVirtualDiskFactory;
        private readonly IHyperVVirtualMachinesManager _machinesManager;

        public HyperVVirtualApplianceDiskProvider(
            IVhdVirtualDiskFactory vhdVirtualDiskFactory,
            IHyperVVirtualMachinesManager machinesManager)
        {
            _vhdVirtualDiskFactory = vhdVirtualDiskFactory;
            _machinesManager = machinesManager;
        }

        public const string VirtualApplianceGroupIdKeyName = "VirtualApplianceGroupId";

        // HyperV appliance(protected vm) current active disk names will be like this: 
        // appliance_1968082063086491137--VM-0DFC4692-65E2-4454-9640-7F237D9F53AD.vhdx
        // assuming thats the original, and depending on the amount of snapshot the name may have suffix like this
        // appliance_1968082063086491137--VM-0DFC4692-65E2-4454-9640-7F237D9F53AD_0001.vhdx
        // appliance_1968082063086491137--VM-0DFC4692-65E2-4454-9640-7F237D9F53AD_0012.vhdx
        // if the suffix is "_0001.vhdx" the disk id will be {0DFC4692-65E2-4454-9640-7F237D9F53AD0001}
        // the id for the vhd file struct is converted to a guid , but hadware guids normally dont contian the last six digits. In that way the six 
        // digits of the suffix replace that part, and the comparison between this id and the to get the combined disk number between this and the 
        // msft disk id will no match, since only the last twelve characters are considered in the match
        // due of the explanation above, in the bit of the code that extracts the disk infromation the appliance disk id is trimmed to the last twelve
        // characters and that is the way it is compared to the right disk
        public static string TrimToCommonDiskIdentifier(string diskIdentifier)
        {
            // Keeps only the last twelve characters so disk ids differing in the replaced tail
            // still match; Math.Max returns inputs shorter than twelve unchanged, e.g. a
            // 36-character GUID string yields its final 12-digit group.
            return diskIdentifier.Substring(Math.Max(0, diskIdentifier.Length - 12));
        }

        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1502:AvoidExcessiveComplexity",
            Justification = "This is required to gather all the information about the disks")]
        [SuppressMessage(
            "Microsoft.Maintainability",
            "CA1506:AvoidExcessiveClassCoupling",
            Justification = "This is required to gather all the information about the disks")]
        public VirtualApplianceDisksInformationSummary GetVirtualApplianceDisksSummary(VirtualApplianceDisksInStorageLocationsRequest request)
        {
            var virtualApplianceDisksInformation = new VirtualApplianceDisksInformationSummary();

            // This collection is shrunk as disks are matched to folders, so whatever remains after
            // the folder loop is reported as orphaned.
            VirtualDiskWithSnapshotsCollection attachedDisks = _machinesManager.GetVirtualDisksWithSnapshots(request.VirtualMachineSessionId);

            VirtualDiskCollection allVirtualDisks = _machinesManager.GetVirtualDisks(request.VirtualMachineSessionId);

            foreach (VirtualApplianceStorageLocationBase storageLocation in request.StorageLocations)
            {
                var disks = new VirtualApplianceDiskDescriptorCollection();
                // Every requested location gets an entry, even an empty one, before any of the
                // skip checks below.
                virtualApplianceDisksInformation.DisksByStorageLocations.Add(storageLocation.Id, disks);

                // A null IsValid counts as invalid.
                if (!storageLocation.IsValid.HasValue || !storageLocation.IsValid.Value)
                {
                    // if the location is not valid dont even try to get the disks in it
                    continue;
                }

                var hyperVstorageLocation = storageLocation as HyperVApplianceStorageLocation;

                if (hyperVstorageLocation == null)
                {
                    continue;
                }

                var storagelocationDirectory = new DirectoryInfo(hyperVstorageLocation.FolderPath);
                if (!storagelocationDirectory.Exists)
                {
                    continue;
                }

                // GetFiles is not recursive, so disks in subfolders are not matched here and end
                // up reported as orphaned.
                FileInfo[] storageLocationFiles = storagelocationDirectory.GetFiles();
                var attachedDisksProcessed = new List<VirtualDiskWithSnapshots>();
                foreach (VirtualDiskWithSnapshots attachedDisk in attachedDisks)
                {
                    // Matching ignores case, as Windows paths do; full names within one folder are
                    // unique, so SingleOrDefault finds at most one.
                    FileInfo diskFile = storageLocationFiles.SingleOrDefault(
                        file => string.Equals(file.FullName, attachedDisk.FullName, StringComparison.OrdinalIgnoreCase));

                    if (diskFile == null)
                    {
                        continue;
                    }

                    HyperVVirtualApplianceDiskDescriptor diskDescriptor = GetVirtualApplianceDiskDescriptor(
                        diskFile,
                        request.MsftDisks);

                    // adding snapshots that dont have a file in the storage location
                    // searching in the list of virtual disks can show is the snapshot is active or not
                    foreach (string snapshot in attachedDisk.Snapshots)
                    {
                        FileInfo snapshotFile = storageLocationFiles.SingleOrDefault(
                            file => string.Equals(file.FullName, snapshot, StringComparison.OrdinalIgnoreCase));

                        // A snapshot is active only when its path is among the VM's current
                        // virtual disks.
                        bool isActive = allVirtualDisks.Any(ad => string.Equals(ad, snapshot, StringComparison.OrdinalIgnoreCase));

                        var snapshotDescriptor = new VirtualApplianceDiskSnapshotDescriptor
                            {
                                Name = Path.GetFileName(snapshot),
                                SizeInBytes = (ulong)(snapshotFile == null ? 0 : snapshotFile.Length),
                                IsActive = isActive
                            };

                        diskDescriptor.Snapshots.Add(snapshotDescriptor);
                    }

                    disks.Add(diskDescriptor);
                    attachedDisksProcessed.Add(attachedDisk);
                }

                foreach (VirtualDiskWithSnapshots attachedDiskProcessed in attachedDisksProcessed)
                {
                    // Removal happens after the loop because removing inside it would change the
                    // collection being enumerated; it also stops a disk from being matched by a
                    // later location or reported as orphaned.
                    attachedDisks.Remove(attachedDiskProcessed);
                }
            }

            // the current disk can be related to a virtual machine,
            // or the available orphnaned disk as well can be related to a virtual machine, in what case will
            // have a group guid but the storage location wont be registered
            foreach (VirtualDiskWithSnapshots disk in attachedDisks)
            {
                var diskFile = new FileInfo(disk.FullName);

                // A file missing at this point is left out of the result entirely.
                if (!diskFile.Exists)
                {
                    // the disk being queered might have been deleted
                    continue;
                }

                HyperVVirtualApplianceDiskDescriptor diskDescriptor = this.GetVirtualApplianceDiskDescriptor(
                    diskFile,
                    request.MsftDisks);

                // Disks outside any registered folder are always reported as invalid.
                diskDescriptor.IsValid = false;

                // all the snapshots will be added, no need to matche them to the listed existing virtual disks
                // initially there is no way to know how the active snapshot correspond to the existing virtual disks
                foreach (string snapshot in disk.Snapshots)
                {
                    // Snapshots here are looked up at their own path, not inside a storage folder,
                    // so any existing file reports its real size.
                    var snapshotFile = new FileInfo(snapshot);

                    bool isActive = allVirtualDisks.Any(ad => string.Equals(ad, snapshot, StringComparison.OrdinalIgnoreCase));

                    var snapshotDescriptor = new VirtualApplianceDiskSnapshotDescriptor
                    {
                        Name = Path.GetFileName(snapshot),
                        SizeInBytes = (ulong)(snapshotFile.Exists ? snapshotFile.Length : 0),
                        IsActive = isActive
                    };

                    diskDescriptor.Snapshots.Add(snapshotDescriptor);
                }

                if (string.IsNullOrEmpty(diskDescriptor.StatusDescription))
                {
                    diskDescriptor.StatusDescription = ApplianceLocalization.NotRegisteredStorageLocation;
                }
                else
                {

                    // The not-registered notice is appended on a new line so an earlier status is
                    // kept.
                    diskDescriptor.StatusDescription = SafeFormatter.Format(
                            ApplianceLocalization.Culture,
                            "{0}{1}{2}",
                            diskDescriptor.StatusDescription,
                            Environment.NewLine,
                            ApplianceLocalization.NotRegisteredStorageLocation);
                }

                virtualApplianceDisksInformation.OrphanedAttachedDisks.Add(diskDescriptor);
            }

            return virtualApplianceDisksInformation;
        }

        private HyperVVirtualApplianceDiskDescriptor GetVirtualApplianceDiskDescriptor(
            FileInfo disk, IList<MsftDiskSummary> msftDisks)
        {
            /* PM-2719: After second failover and failback to back to the original storage locatio
             * without the second replica  the disks will be named 
             * "3f938edc-a93c-4460-b1d4-6affafb99ca9_0000.vhdx"
             * "3f938edc-a93c-4460-b1d4-6affafb99ca9_0001.vhdx"
             * the resulting id for the disk will be either {3f938edc-a93c-4460-b1d4-6affafb99ca90000} or
             * {3f938edc-a93c-4460-b1d4-6affafb99ca90001} which wont match in identifying the 
             * virtual disks.
             * Last twelve chars will be used to match current virtual disks
             */
            var diskDescriptor = new HyperVVirtualApplianceDiskDescriptor(disk.FullName)
            {
                Size = (ulong)disk.Length,
                DiskNumber = uint.MaxValue,
                IsValid = true,
                StatusDescription = null
            };

            var commonDiskIdentifier = string.Empty;
            // The disk is opened only to read its id and geometry and is disposed before host
            // matching.
            using (IVirtualDisk virtualDisk = this._vhdVirtualDiskFactory.OpenGetInfo(disk.FullName))
            {
                commonDiskIdentifier = TrimToCommonDiskIdentifier(virtualDisk.Id.ToString());

                // Capacity is the virtual size, not the file size, e.g. 2,097,152 sectors of 512
                // bytes give 1,073,741,824 bytes.
                diskDescriptor.Capacity = virtualDisk.TotalSectorCapacity * virtualDisk.SectorSize;
            }

            // disk can be attached and will have a disk number
            // disk can be atached but will not be appear the host, but will have no disk number
            MsftDiskSummary msftDisk = msftDisks.FirstOrDefault(x => x.UniqueId.EndsWith(commonDiskIdentifier, StringComparison.OrdinalIgnoreCase));

            if (msftDisk != null)
            {
                diskDescriptor.DiskNumber = msftDisk.DiskNumber;
            }

            return diskDescriptor;
        }
    }
}
