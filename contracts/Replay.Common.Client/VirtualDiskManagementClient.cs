// Stands in for the virtual disk service of the product's Hyper-V agent (HyperVAgent.exe, on a
// Hyper-V host, reached through the product's WCF client), which can't be had: the agent answers
// in this process with the library's managed VHD disks (VhdVirtualDiskFactory, useNativeApi
// false) on the files of the host stand-in HyperVAgentHost, and knows each disk it opened by a new
// id. Each client is a newly started agent (earlier ids are unknown to it). Failures come back as
// ClientServerErrorException around the agent's exception (the disk's VhdException; an unknown
// id: InvalidOperationException).
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using Microsoft.Http;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Virtualization.Vhd;

namespace Replay.Common.Client
{
    /// <summary>
    /// Keeps two maps: open disks by their ids, and, for each creation task still pending, the path
    /// the caller gave. Every public method runs its body inside HyperVAgentAnswer.Of.
    /// </summary>
    public class VirtualDiskManagementClient : IVirtualDiskManagementClient
    {
        /// <summary>
        /// Turns the caller's paths into local file paths through GetLocalPath; only Create,
        /// StartCreateVirtualDiskTask and Open use it.
        /// </summary>
        private readonly HyperVAgentHost _host;
        private readonly VhdVirtualDiskFactory _factory = new VhdVirtualDiskFactory();
        /// <summary>
        /// Open disks by id. Add puts entries in, and only Close takes them out, so a disk that is
        /// never closed stays here and stays open.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, OpenDisk> _disks = new ConcurrentDictionary<Guid, OpenDisk>();
        /// <summary>
        /// Task id to the path the caller used. The entry lives from StartCreateVirtualDiskTask
        /// until GetVirtualDiskFromTask registers the finished disk under that path.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, string> _creationPaths = new ConcurrentDictionary<Guid, string>();

        public VirtualDiskManagementClient(HyperVAgentHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Numbers are parsed with the invariant culture and the flags with bool.Parse ("true" or
        /// "True"), all before the factory runs, so a malformed argument throws before any file is
        /// made. The disk is recorded with the caller's path rather than the local one, which is
        /// what BaseFileName later returns.
        /// </summary>
        public Guid Create(string path, string bytesCapacity, string bytesPerSector, string containsBootSystemVolume, string preallocate)
        {
            return HyperVAgentAnswer.Of(() => Add(path, _factory.Create(
                _host.GetLocalPath(path),
                ulong.Parse(bytesCapacity, CultureInfo.InvariantCulture),
                uint.Parse(bytesPerSector, CultureInfo.InvariantCulture),
                bool.Parse(containsBootSystemVolume),
                bool.Parse(preallocate))));
        }

        public Guid StartCreateVirtualDiskTask(string path, string bytesCapacity, string bytesPerSector, string containsBootSystemVolume, string preallocate)
        {
            return HyperVAgentAnswer.Of(() =>
            {
                Guid taskId = _factory.StartCreateVirtualDiskTask(
                    _host.GetLocalPath(path),
                    ulong.Parse(bytesCapacity, CultureInfo.InvariantCulture),
                    uint.Parse(bytesPerSector, CultureInfo.InvariantCulture),
                    bool.Parse(containsBootSystemVolume),
                    bool.Parse(preallocate));
                // The path is recorded only after the factory has started the task, so a factory
                // failure leaves no entry behind.
                _creationPaths[taskId] = path;
                return taskId;
            });
        }

        /// <summary>
        /// The disk the task made, once; Guid.Empty for an unknown or already taken task.
        /// </summary>
        public Guid GetVirtualDiskFromTask(string taskId)
        {
            return HyperVAgentAnswer.Of(() =>
            {
                string path;
                // The factory is asked first, and the path is removed only when it yields a disk.
                // A task that has not finished (null disk) keeps its path for a later call. After
                // a success the path is gone, so any further call for that task returns Guid.Empty
                // whatever the factory returns. A malformed taskId throws FormatException.
                IVirtualDisk disk = _factory.GetVirtualDiskFromTask(Guid.Parse(taskId));
                return disk != null && _creationPaths.TryRemove(Guid.Parse(taskId), out path) ? Add(path, disk) : Guid.Empty;
            });
        }

        public Guid Open(string path)
        {
            return HyperVAgentAnswer.Of(() => Add(path, _factory.Open(_host.GetLocalPath(path))));
        }

        public void Close(string id)
        {
            HyperVAgentAnswer.Of(() =>
            {
                OpenDisk disk;
                // The entry is removed before the disk is disposed, so a second Close of the same
                // id reports an unknown disk instead of disposing it twice.
                if (!_disks.TryRemove(Guid.Parse(id), out disk))
                {
                    throw UnknownDisk(id);
                }

                disk.Disk.Dispose();
            });
        }

        public ulong SectorSize(string id)
        {
            return HyperVAgentAnswer.Of(() => Get(id).Disk.SectorSize);
        }

        public ulong TotalSectorCapacity(string id)
        {
            return HyperVAgentAnswer.Of(() => Get(id).Disk.TotalSectorCapacity);
        }

        public string BaseFileName(string id)
        {
            // This is the caller's path recorded at Open or Create, not the disk's own local file
            // name.
            return HyperVAgentAnswer.Of(() => Get(id).HostPath);
        }

        public bool HasSnapshot(string id)
        {
            return HyperVAgentAnswer.Of(() => Get(id).Disk.HasSnapshot);
        }

        /// <summary>
        /// The host path of the snapshot file beside the base; empty when there is none.
        /// </summary>
        public string SnapshotFileName(string id)
        {
            return HyperVAgentAnswer.Of(() =>
            {
                OpenDisk disk = Get(id);
                string snapshot = disk.Disk.SnapshotFileName;
                // The snapshot's file name replaces the base file name at the end of the caller's
                // path. Example: caller path \\h\vms\a.vhd, local base C:\x\a.vhd, snapshot
                // C:\x\a-s.vhd. The last 5 characters ("a.vhd") are cut, leaving \\h\vms\, and
                // a-s.vhd is appended. A null or empty snapshot name is returned unchanged.
                return string.IsNullOrEmpty(snapshot)
                    ? snapshot
                    : disk.HostPath.Substring(0, disk.HostPath.Length - Path.GetFileName(disk.Disk.BaseFileName).Length) + Path.GetFileName(snapshot);
            });
        }

        public void TakeSnapshot(string id)
        {
            HyperVAgentAnswer.Of(() => Get(id).Disk.TakeSnapshot());
        }

        public void Delete(string id, string target)
        {
            HyperVAgentAnswer.Of(() => Get(id).Disk.Delete(ParseTarget(target)));
        }

        public string ReadCustomMetadata(CustomMetadataDescriptor descriptor)
        {
            return HyperVAgentAnswer.Of(() => Get(descriptor.VirtualDiskId).Disk.ReadCustomMetadata(descriptor.Target, descriptor.Key, descriptor.MetadataLocation));
        }

        public void WriteCustomMetadata(string value, CustomMetadataDescriptor descriptor)
        {
            HyperVAgentAnswer.Of(() => Get(descriptor.VirtualDiskId).Disk.WriteCustomMetadata(descriptor.Target, descriptor.Key, value, descriptor.MetadataLocation));
        }

        /// <summary>
        /// The sectors' bytes, by the disk's sector size.
        /// </summary>
        public Stream Read(string id, string target, string sectorOffset, string sectorLength)
        {
            return HyperVAgentAnswer.Of(() =>
            {
                IVirtualDisk disk = Get(id).Disk;
                ulong sectors = ulong.Parse(sectorLength, CultureInfo.InvariantCulture);
                // One buffer holds the whole range: for example, 8 sectors of 512 bytes gives a
                // 4096-byte array.
                var data = new byte[sectors * disk.SectorSize];
                // The disk fills the array in place through an AdHocBuffer over all of it. The
                // returned stream wraps that same array and starts at position 0.
                disk.Read(ParseTarget(target), ulong.Parse(sectorOffset, CultureInfo.InvariantCulture), sectors, disk.SectorSize, new AdHocBuffer<byte>(data));
                return new MemoryStream(data);
            });
        }

        public void Write(string id, string target, string sectorOffset, string sectorLength, HttpContent content)
        {
            HyperVAgentAnswer.Of(() =>
            {
                IVirtualDisk disk = Get(id).Disk;
                // The whole request body is read into memory. The sector count is passed as given,
                // alongside a buffer the size of the body.
                disk.Write(ParseTarget(target), ulong.Parse(sectorOffset, CultureInfo.InvariantCulture), ulong.Parse(sectorLength, CultureInfo.InvariantCulture), disk.SectorSize, new AdHocBuffer<byte>(content.ReadAsByteArray()));
            });
        }

        public void WriteStream(string id, string target, HttpContent content)
        {
            // The disk gets a MemoryStream over the full body, read at once.
            HyperVAgentAnswer.Of(() => Get(id).Disk.WriteStream(ParseTarget(target), new MemoryStream(content.ReadAsByteArray())));
        }

        public void BeginBatch(string id, string target)
        {
            HyperVAgentAnswer.Of(() => Get(id).Disk.BeginBatch(ParseTarget(target)));
        }

        public void EndBatch(string id)
        {
            HyperVAgentAnswer.Of(() => Get(id).Disk.EndBatch());
        }

        public string TranslateSectorOffsetToChsTuple(string id, string sectorOffset)
        {
            return HyperVAgentAnswer.Of(() =>
            {
                // The cast holds because every disk here comes from VhdVirtualDiskFactory. The
                // tuple is returned as text such as "(3, 2, 17)".
                var chs = ((IVhdVirtualDisk)Get(id).Disk).TranslateSectorOffsetToChsTuple(ulong.Parse(sectorOffset, CultureInfo.InvariantCulture));
                return string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", chs.Item1, chs.Item2, chs.Item3);
            });
        }

        private static VirtualDiskTarget ParseTarget(string target)
        {
            // Enum.Parse is case-sensitive here, and an unknown name throws ArgumentException.
            return (VirtualDiskTarget)Enum.Parse(typeof(VirtualDiskTarget), target);
        }

        private static Exception UnknownDisk(string id)
        {
            return new InvalidOperationException("Unknown virtual disk " + id);
        }

        private Guid Add(string hostPath, IVirtualDisk disk)
        {
            // Each call gets a fresh id. Opening the same file twice gives two ids, each with its
            // own disk object, and each must be closed separately.
            var id = Guid.NewGuid();
            _disks[id] = new OpenDisk { HostPath = hostPath, Disk = disk };
            return id;
        }

        private OpenDisk Get(string id)
        {
            OpenDisk disk;
            // A malformed id throws FormatException from Guid.Parse. A well-formed id that is not
            // open throws InvalidOperationException.
            if (!_disks.TryGetValue(Guid.Parse(id), out disk))
            {
                throw UnknownDisk(id);
            }

            return disk;
        }

        /// <summary>
        /// Pairs a disk with the path the caller used to reach it.
        /// </summary>
        private class OpenDisk
        {
            public string HostPath { get; set; }

            public IVirtualDisk Disk { get; set; }
        }
    }
}
