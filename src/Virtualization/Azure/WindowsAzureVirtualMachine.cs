/*
 * Presents an Azure blob container as a virtual machine whose disks are VHD page blobs, which are
 * opened, created and deleted through the VHD disk factory. The set of disks is never stored: each
 * time it is needed, it is read again by listing the container. At most one disks handle is
 * tracked in _currentDisksHandle. The methods that open, create or delete disks dispose that
 * handle first, so a handle a caller got from OpenDisks stops being usable once another disk
 * operation runs. Snapshot work opens one disk at a time and closes it before moving to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.WindowsAzure.Storage.Blob;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Common.Implementation.Virtualization.HyperV;
using Replay.Common.Implementation.Virtualization.Vhd;
using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization.Azure
{
    /// <summary>
    /// An export target in Azure blob storage: the machine is its blob container, each disk a fixed
    /// VHD page blob "&lt;disk&gt;.vhd" in it and, once a snapshot is taken, a "&lt;disk&gt;-snapshot.vhd"
    /// differencing blob over it.
    /// </summary>
    public sealed class WindowsAzureVirtualMachine : IVirtualMachine
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private const string VhdExtension = ".vhd";
        /// <summary>
        /// This suffix also ends with ".vhd", so DiskNames has to exclude it explicitly, or
        /// snapshot blobs would show up as disks of their own.
        /// </summary>
        private const string SnapshotSuffix = "-snapshot" + VhdExtension;

        private readonly CloudBlobContainer _blobContainer;
        private readonly IWindowsAzureVirtualMachineLocation _location;
        private readonly IVhdVirtualDiskFactory _vhdVirtualDiskFactory;
        /// <summary>
        /// This is the one handle the machine tracks. It is cleared by the handle's own dispose
        /// callback or by DisposeCurrentDisksHandle.
        /// </summary>
        private IVirtualMachineDisksHandle _currentDisksHandle;

        /// <summary>
        /// The parameters and metadata are not kept, and attached only changes the log message.
        /// </summary>
        public WindowsAzureVirtualMachine(CloudBlobContainer blobContainer, IWindowsAzureVirtualMachineLocation location, VirtualMachineParameters parameters, IVhdVirtualDiskFactory vhdVirtualDiskFactory, ICommonMetadata metadata, bool attached)
        {
            _blobContainer = blobContainer;
            _location = location;
            _vhdVirtualDiskFactory = vhdVirtualDiskFactory;
            _logger.Debug("{0} Azure virtual machine in container '{1}'", attached ? "Attached to" : "Created", blobContainer.Name);
        }

        public string Name
        {
            get { return _location.Name; }
        }

        public IVirtualMachineLocation Location
        {
            get { return _location; }
        }

        /// <summary>
        /// The base page blobs of the container, without their extension.
        /// </summary>
        public IEnumerable<string> DiskNames
        {
            get
            {
                // For example, the blobs "disk0.vhd", "disk0-snapshot.vhd" and "notes.txt" give
                // just "disk0". Block blobs are dropped by OfType, and the list is built again on
                // every read.
                return _blobContainer.ListBlobs().OfType<CloudPageBlob>()
                    .Select(blob => blob.Name)
                    .Where(name => name.EndsWith(VhdExtension, StringComparison.OrdinalIgnoreCase) && !name.EndsWith(SnapshotSuffix, StringComparison.OrdinalIgnoreCase))
                    .Select(name => name.Substring(0, name.Length - VhdExtension.Length))
                    .ToList();
            }
        }

        public ushort SectorsPerHead
        {
            // This is a fixed geometry of 63 sectors per head and 255 heads, used whatever the
            // disk size.
            get { return 63; }
        }

        public ushort HeadsPerCylinder
        {
            get { return 255; }
        }

        public bool SupportsHotDiskReplace
        {
            get { return false; }
        }

        public bool SupportsReconnection
        {
            get { return false; }
        }

        /// <summary>
        /// Reading the container's properties fails once the storage account can't be reached.
        /// </summary>
        public void VerifyConnect()
        {
            _blobContainer.FetchAttributes();
        }

        public IVirtualMachineDisksHandle OpenDisks()
        {
            // The previous handle is disposed first, so a blob is never held open by two handles
            // from this machine.
            DisposeCurrentDisksHandle();
            var openedDisks = new Dictionary<string, IVirtualDisk>();
            try
            {
                foreach (var diskName in DiskNames)
                {
                    openedDisks.Add(diskName, OpenDisk(diskName));
                }
            }
            catch
            {
                // If any disk fails to open, the disks opened before it are disposed and then the
                // error is rethrown, so a failed call leaves nothing open.
                openedDisks.Values.ToList().ForEach(disk => disk.Dispose());
                throw;
            }

            var disksHandle = new HyperVVirtualMachineDisksHandle(openedDisks, handle =>
            {
                // The field is cleared only while it still refers to this handle, so disposing an
                // older handle leaves a newer one in place.
                if (_currentDisksHandle == handle)
                {
                    _currentDisksHandle = null;
                }
            });
            _currentDisksHandle = disksHandle;
            return disksHandle;
        }

        public void AddNewDisk(string name, ulong capacityInSectors, ulong bytesPerSector, Func<object, int, bool> progressCallback, object progressCallbackData = null, StorageBusType busType = StorageBusType.Scsi)
        {
            DisposeCurrentDisksHandle();
            // The size in bytes is capacityInSectors times bytesPerSector; for example, 2,097,152
            // sectors × 512 gives 1 GiB. The new disk is disposed at once and shows up in
            // DiskNames through its blob name.
            _vhdVirtualDiskFactory.CreateWindowsAzure(_blobContainer, name + VhdExtension, capacityInSectors * bytesPerSector, (uint)bytesPerSector, false).Dispose();
        }

        /// <summary>
        /// The disk goes with its snapshot and its custom metadata.
        /// </summary>
        public void DeleteDisk(string name, CancellationToken cancellationToken = default(CancellationToken))
        {
            DisposeCurrentDisksHandle();
            using (var disk = OpenDisk(name))
            {
                disk.Delete(VirtualDiskTarget.Current);
            }
        }

        public bool VerifyDiskIntegrity(string diskName)
        {
            DisposeCurrentDisksHandle();
            try
            {
                // Opening and then closing the disk is the whole check: any exception is logged
                // and turned into false instead of being thrown.
                OpenDisk(diskName).Dispose();
                return true;
            }
            catch (Exception ex)
            {
                _logger.DebugException(ex, "Azure disk '{0}' can't be opened", diskName);
                return false;
            }
        }

        public void VerifyVirtualDisksExportInfo(IEnumerable<IVirtualDiskExportInfo> disksToExport)
        {
        }

        public void ReorderDisks(DiskOrderingInfo orderingInfo)
        {
        }

        public Tuple<ushort, ushort, ushort> TranslateSectorOffsetToChsTuple(ulong sectorOffset, string diskName)
        {
            if (_currentDisksHandle == null)
            {
                // Disks are opened on demand, and the handle created here stays current until
                // another operation disposes it.
                OpenDisks();
            }

            // The translation is delegated to the opened VHD disk, so diskName must be one of the
            // names in DiskNames.
            return ((IVhdVirtualDisk)_currentDisksHandle.GetDisk(diskName)).TranslateSectorOffsetToChsTuple(sectorOffset);
        }

        public IDictionary<uint, IVirtualDisk> HotDisksReplace()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A snapshot left from before is cleared first, in the same pass over the disks.
        /// </summary>
        public void TakeSnapshot()
        {
            ForEachDisk(disk =>
            {
                // The old snapshot is cleared before the new one is taken, so each disk ends up
                // with exactly the snapshot just taken.
                ClearSnapshot(disk);
                disk.TakeSnapshot();
            });
        }

        public void ClearSnapshot(CancellationToken cancellationToken = default(CancellationToken))
        {
            // The method group binds to the static ClearSnapshot(IVirtualDisk) overload, not to
            // this method, so there is no recursion.
            ForEachDisk(ClearSnapshot);
        }

        /// <summary>
        /// The machine is its container, so the container goes with every disk in it.
        /// </summary>
        public void Remove()
        {
            DisposeCurrentDisksHandle();
            // DeleteIfExists does not fail when the container has already been removed.
            _blobContainer.DeleteIfExists();
        }

        public void Dispose()
        {
            DisposeCurrentDisksHandle();
        }

        private IVirtualDisk OpenDisk(string diskName)
        {
            return _vhdVirtualDiskFactory.OpenWindowsAzure(_blobContainer, diskName + VhdExtension);
        }

        private static void ClearSnapshot(IVirtualDisk disk)
        {
            // The snapshot is deleted only when one exists, so clearing a disk that has no
            // snapshot does nothing.
            if (disk.HasSnapshot)
            {
                disk.Delete(VirtualDiskTarget.Snapshot);
            }
        }

        private void ForEachDisk(Action<IVirtualDisk> action)
        {
            // The tracked handle is dropped because each disk is opened again here. The using
            // block closes each disk even when the action throws.
            DisposeCurrentDisksHandle();
            foreach (var diskName in DiskNames)
            {
                using (var disk = OpenDisk(diskName))
                {
                    action(disk);
                }
            }
        }

        private void DisposeCurrentDisksHandle()
        {
            if (_currentDisksHandle != null)
            {
                // The handle is disposed before the field is nulled; the handle's callback may
                // already have cleared it, and nulling again does no harm.
                _currentDisksHandle.Dispose();
                _currentDisksHandle = null;
            }
        }
    }
}
