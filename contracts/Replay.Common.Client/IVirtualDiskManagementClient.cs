using System;
using System.IO;
using Microsoft.Http;
using Replay.Common.Contracts.Virtualization;

namespace Replay.Common.Client
{
    /// <summary>
    /// The Hyper-V agent's virtual disk service: disks opened on the host, named by id. Numbers
    /// and flags travel as invariant text.
    /// </summary>
    public interface IVirtualDiskManagementClient
    {
        Guid Create(string path, string bytesCapacity, string bytesPerSector, string containsBootSystemVolume, string preallocate);

        Guid StartCreateVirtualDiskTask(string path, string bytesCapacity, string bytesPerSector, string containsBootSystemVolume, string preallocate);

        Guid GetVirtualDiskFromTask(string taskId);

        Guid Open(string path);

        void Close(string id);

        ulong SectorSize(string id);

        ulong TotalSectorCapacity(string id);

        string BaseFileName(string id);

        bool HasSnapshot(string id);

        string SnapshotFileName(string id);

        void TakeSnapshot(string id);

        void Delete(string id, string target);

        string ReadCustomMetadata(CustomMetadataDescriptor descriptor);

        void WriteCustomMetadata(string value, CustomMetadataDescriptor descriptor);

        Stream Read(string id, string target, string sectorOffset, string sectorLength);

        void Write(string id, string target, string sectorOffset, string sectorLength, HttpContent content);

        void WriteStream(string id, string target, HttpContent content);

        void BeginBatch(string id, string target);

        void EndBatch(string id);

        /// <summary>The cylinder, head and sector as "(c, h, s)".</summary>
        string TranslateSectorOffsetToChsTuple(string id, string sectorOffset);
    }
}
