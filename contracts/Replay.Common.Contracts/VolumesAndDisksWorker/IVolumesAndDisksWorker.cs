using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Replay.Common.Contracts.Diagnostics.O3EDiagnosticsService;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Virtualization;

namespace Replay.Common.Contracts.VolumesAndDisksWorker
{
    /// <summary>
    /// Works on a set of source disks and volumes on one background task: add them, Prepare,
    /// Start, then follow WorkerTask, each source's own task and the per-volume status.
    /// </summary>
    public interface IVolumesAndDisksWorker : IDisposable
    {
        ulong TotalBytesToProcess { get; }

        ulong TotalBytesProcessed { get; }

        Task WorkerTask { get; }

        IDictionary<VolumeName, VolumeExportStatus> VolumesStatus { get; }

        bool IsFaulted { get; }

        AggregateException GetFaultExceptions();

        Task GetVolumeWorkerTask(IVolumeMetadata volumeMetadata);

        Task GetDiskWorkerTask(IDiskMetadata diskMetadata);

        void AddVolume(IVolumeMetadata volumeMetadata);

        void AddDisk(IDiskMetadata diskMetadata);

        void Prepare(IDiagnosticContext context);

        void Start(IDiagnosticContext context);
    }
}
