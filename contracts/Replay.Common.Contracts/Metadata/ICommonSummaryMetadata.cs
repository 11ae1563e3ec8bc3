/*
 * Declares the brief machine record that ICommonMetadata extends, so one object can be filled and
 * read at either level; the metadata service's summary calls take it.
 */
using System;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Storage.StorageSpaces;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.WmiApi.Environment;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// An agent's machine in brief: operating system, memory in bytes, disks, volumes and the
    /// storage features it supports.
    /// </summary>
    public interface ICommonSummaryMetadata
    {
        /// <summary>
        /// Named AgentId, unlike Id in ICommonBasicMetadata, which this interface does not extend.
        /// </summary>
        Guid AgentId { get; set; }

        string HostName { get; set; }

        OperatingSystemFamily OSVersion { get; set; }

        ProcessorArchitecture OSArchitecture { get; set; }

        string OSPath { get; set; }

        ulong PhysicalMemory { get; set; }

        VirtualMachineType VirtualMachineType { get; set; }

        DiskCollection Disks { get; set; }

        VolumesCollection Volumes { get; set; }

        bool OSSupportsDeduplication { get; set; }

        bool IsSingleInstanceStorageSupported { get; set; }

        bool IsRefsSupported { get; set; }

        bool IsStoragePoolEnabled { get; set; }

        StoragePoolCollection StoragePools { get; set; }

        VirtualDiskCollection VirtualDisks { get; set; }

        StorageNodeCollection StorageNodes { get; set; }
    }
}
