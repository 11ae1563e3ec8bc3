/*
 * Base for workers that process a set of source volumes and disks on one background task. Callers
 * add volumes and disks, each with its own completion source whose task reports that item's
 * outcome. They then call Prepare, which requires at least one of each, and Start, which runs the
 * derived RunWorker through the task factory. Derived workers walk the items with the ForEach
 * helpers, which skip completed items and turn exceptions into faulted or canceled item tasks.
 * Fault queries then gather those exceptions and copy them into the per-volume status map.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

using Replay.Common.Contracts;
using Replay.Common.Contracts.VolumesAndDisksWorker;
using Replay.Common.Contracts.Diagnostics.O3EDiagnosticsService;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Virtualization;
using Replay.Logging;

namespace Replay.Common.Implementation.VolumesAndDisksWorker
{
    public abstract class VolumesAndDisksWorker<TSourceDisk, TSourceVolume> : IVolumesAndDisksWorker
        where TSourceDisk : WorkerSourceDisk
        where TSourceVolume : WorkerSourceVolume
    {
        /// <summary>
        /// The size in bytes of one block of the volume bitmaps (8 KiB).
        /// </summary>
        protected const ulong MaxBlockSize = 8192;

        private readonly CancellationToken _cancellationToken;

        private readonly List<TSourceVolume> _sourceVolumes;
        private readonly List<TSourceDisk> _sourceDisks;

        /// <summary>
        /// Status is keyed by volume name. Nothing here adds entries, so GetFaultExceptions only
        /// updates entries put in through VolumesStatus or by derived code.
        /// </summary>
        private IDictionary<VolumeName, VolumeExportStatus> _volumesStatus;

        /// <summary>
        /// This is null until Start, and each later Start replaces it once the previous task has
        /// completed.
        /// </summary>
        private Task _workerTask;

        public abstract ulong TotalBytesToProcess { get; }
        public abstract ulong TotalBytesProcessed { get; }

        protected VolumesAndDisksWorker(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
            _sourceVolumes = new List<TSourceVolume>();
            _sourceDisks = new List<TSourceDisk>();
            _volumesStatus = new Dictionary<VolumeName, VolumeExportStatus>();
        }

        public virtual Task WorkerTask => _workerTask;
        public virtual IDictionary<VolumeName, VolumeExportStatus> VolumesStatus => _volumesStatus;

        /// <summary>
        /// True as soon as any single volume or disk task is faulted. Canceled items do not count.
        /// </summary>
        public bool IsFaulted => _sourceVolumes.Any(v => v.WorkerTaskCompletionSource.Task.IsFaulted)
            || _sourceDisks.Any(d => d.WorkerTaskCompletionSource.Task.IsFaulted);

        protected IEnumerable<TSourceVolume> SourceVolumes => _sourceVolumes;

        protected IEnumerable<TSourceDisk> SourceDisks => _sourceDisks;

        protected CancellationToken CancellationToken => _cancellationToken;

        protected abstract void RunWorker(IDiagnosticContext context);

        protected abstract TSourceVolume CreateSourceVolume(IVolumeMetadata volumeMetadata);
        protected abstract TSourceDisk CreateSourceDisk(IDiskMetadata diskMetadata);

        /// <summary>
        /// Collects the exception of every faulted volume and disk task and records it as the
        /// failure reason in the matching volume status, keeping any reason already set. A faulted
        /// disk is charged to each volume whose metadata lists that disk number. The result may
        /// hold no inner exceptions at all.
        /// </summary>
        public virtual AggregateException GetFaultExceptions()
        {
            var exceptions = new List<Exception>();

            foreach (TSourceVolume volume in SourceVolumes.Where(v => v.WorkerTaskCompletionSource.Task.IsFaulted))
            {
                exceptions.Add(volume.WorkerTaskCompletionSource.Task.Exception);

                // Volume faults are recorded before disk faults, so a volume that faulted itself
                // keeps its own exception rather than that of a failed disk.
                if (_volumesStatus.ContainsKey(volume.Metadata.Name) && _volumesStatus[volume.Metadata.Name].FailureReason == null)
                {
                    _volumesStatus[volume.Metadata.Name].FailureReason = volume.WorkerTaskCompletionSource.Task.Exception;
                }
            }
            foreach (TSourceDisk disk in SourceDisks.Where(v => v.WorkerTaskCompletionSource.Task.IsFaulted))
            {
                exceptions.Add(disk.WorkerTaskCompletionSource.Task.Exception);

                foreach (TSourceVolume volume in SourceVolumes.Where(x => x.Metadata.Disks.Any(y => y.Number == disk.Metadata.Number)))
                {
                    if (_volumesStatus.ContainsKey(volume.Metadata.Name) && _volumesStatus[volume.Metadata.Name].FailureReason == null)
                    {
                        _volumesStatus[volume.Metadata.Name].FailureReason = disk.WorkerTaskCompletionSource.Task.Exception;
                    }
                }
            }

            return new AggregateException(exceptions);
        }


        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly object _cleanupLock = new object();

        /// <summary>
        /// The lock serializes concurrent Dispose calls so that two threads do not dispose the
        /// items at the same time.
        /// </summary>
        public void Dispose()
        {
            lock (_cleanupLock)
            {
                Dispose(true);
            }
            GC.SuppressFinalize(this);
        }

        public virtual Task GetVolumeWorkerTask(IVolumeMetadata volumeMetadata)
        {
            // Matching is by reference on the metadata object passed to AddVolume, not by name, so
            // an equal but different metadata instance is rejected.
            if (_sourceVolumes == null || !_sourceVolumes.Exists(x => ReferenceEquals(x.Metadata, volumeMetadata)))
            {
                throw new ArgumentException(VolumeAndDisksWorkerLocalization.SpecVolumeHasntAddedToWorker);
            }

            return _sourceVolumes.Single(x => ReferenceEquals(x.Metadata, volumeMetadata)).WorkerTaskCompletionSource.Task;
        }

        public virtual Task GetDiskWorkerTask(IDiskMetadata diskMetadata)
        {
            if (_sourceDisks == null || !_sourceDisks.Exists(x => ReferenceEquals(x.Metadata, diskMetadata)))
            {
                throw new ArgumentException(VolumeAndDisksWorkerLocalization.SpecDiskHasntAddedToWorker);
            }

            return _sourceDisks.Single(x => ReferenceEquals(x.Metadata, diskMetadata)).WorkerTaskCompletionSource.Task;
        }

        public virtual void AddVolume(IVolumeMetadata volumeMetadata)
        {
            // Names must be unique. The check runs before CreateSourceVolume, so a duplicate never
            // reaches the derived factory.
            if (_sourceVolumes.Any(x => x.Metadata.Name == volumeMetadata.Name))
            {
                throw new ArgumentException(VolumeAndDisksWorkerLocalization.VolumeWithTheSameNameAdded);
            }

            TSourceVolume sourceVolume = CreateSourceVolume(volumeMetadata);
            // The source volume becomes the AsyncState of its completion task.
            sourceVolume.WorkerTaskCompletionSource = new TaskCompletionSource<object>(sourceVolume);
            sourceVolume.WorkerTaskCompletionSource.Task.IgnoreExceptions();

            _sourceVolumes.Add(sourceVolume);
        }

        public virtual void AddDisk(IDiskMetadata diskMetadata)
        {
            // Disk numbers must be unique, and this is checked before CreateSourceDisk runs.
            if (_sourceDisks.Any(x => x.Metadata.Number == diskMetadata.Number))
            {
                throw new ArgumentException(VolumeAndDisksWorkerLocalization.DiskWithTheSameNumberAdded);
            }

            TSourceDisk sourceDisk = CreateSourceDisk(diskMetadata);
            sourceDisk.WorkerTaskCompletionSource = new TaskCompletionSource<object>(sourceDisk);
            sourceDisk.WorkerTaskCompletionSource.Task.IgnoreExceptions();

            _sourceDisks.Add(sourceDisk);
        }

        public virtual void Prepare(IDiagnosticContext context)
        {
            // Both the disk list and the volume list must be non-empty.
            if (!_sourceDisks.Any() || !_sourceVolumes.Any())
            {
                throw new InvalidOperationException(VolumeAndDisksWorkerLocalization.UnablePrepareWorkerWithoutSourceDiskAndVol);
            }
        }

        public virtual void Start(IDiagnosticContext context)
        {
            if (_sourceVolumes == null || _sourceDisks == null)
            {
                throw new InvalidOperationException(VolumeAndDisksWorkerLocalization.PrepareMustBeCalledBeforeStart);
            }

            // A completed task, including a faulted or canceled one, may be replaced by a new
            // start. Only a task still running blocks it.
            if (_workerTask != null && !_workerTask.IsCompleted)
            {
                throw new InvalidOperationException(VolumeAndDisksWorkerLocalization.WorkerTaskIsAlreadyRunning);
            }

            _logger.Debug("Starting worker task");
            // StartNew with the token does not run RunWorker if cancellation is already requested.
            // Once RunWorker is running, it must observe the token itself.
            _workerTask = Task.Factory.StartNew(() => RunWorker(context), _cancellationToken);
        }

        protected virtual void ForEachSourceVolume(Action<TSourceVolume> action)
        {
            ForEachSourceVolume(action, false);
        }

        /// <summary>
        /// Walks the volumes in order, checking cancellation before each one. Unless includeAll is
        /// set, volumes whose task has already completed are skipped, so a failed volume drops out
        /// of later passes while the rest continue.
        /// </summary>
        protected virtual void ForEachSourceVolume(Action<TSourceVolume> action, bool includeAll, bool throwIfException = false)
        {
            foreach (TSourceVolume volume in _sourceVolumes)
            {
                _cancellationToken.ThrowIfCancellationRequested();

                if (!includeAll && volume.WorkerTaskCompletionSource.Task.IsCompleted)
                {
                    continue;
                }

                try
                {
                    action(volume);
                }
                catch (OperationCanceledException e)
                {
                    // This branch checks only whether the worker token is signaled, not which
                    // token the exception carries. If it is signaled, the volume is marked
                    // canceled and the walk ends. Otherwise only this volume is faulted and the
                    // walk goes on.
                    if (_cancellationToken.IsCancellationRequested)
                    {
                        _logger.DebugException(e, "Build was canceled during an action on source volume '{0}'; the corresponding volume builder task will be marked as canceled", volume.Metadata.DisplayName);
                        volume.WorkerTaskCompletionSource.TrySetCanceled();
                        throw;
                    }
                    else
                    {
                        // task cancellation was not requested; an exception was thrown within the task itself
                        _logger.DebugException(e, "An action on source volume '{0}' raised a cancellation exception; the corresponding disk builder task will be marked as faulted", volume.Metadata.DisplayName);
                        volume.WorkerTaskCompletionSource.TrySetException(e);
                    }
                }
                catch (Exception e)
                {
                    _logger.DebugException(e, "An action on source volume '{0}' raised an exception; the corresponding volume builder task will be marked as faulted", volume.Metadata.DisplayName);
                    volume.WorkerTaskCompletionSource.TrySetException(e);
                    // Other exceptions fault the volume. With throwIfException set they also end
                    // the walk; without it the next volume is tried.
                    if (throwIfException == true)
                        throw;
                }
            }
        }

        protected virtual void ForEachSourceDisk(Action<TSourceDisk> action)
        {
            ForEachSourceDisk(action, false);
        }

        /// <summary>
        /// Works like the volume walk, but with no option to rethrow ordinary exceptions. When
        /// includeFaulted is false, any completed disk task is skipped, not only faulted ones.
        /// </summary>
        protected virtual void ForEachSourceDisk(Action<TSourceDisk> action, bool includeFaulted)
        {
            foreach (TSourceDisk disk in _sourceDisks)
            {
                _cancellationToken.ThrowIfCancellationRequested();

                if (!includeFaulted && disk.WorkerTaskCompletionSource.Task.IsCompleted)
                {
                    continue;
                }

                try
                {
                    action.Invoke(disk);
                }
                catch (OperationCanceledException e)
                {
                    // Cancellation counts as the worker's own only when the exception carries the
                    // worker token. Then the disk is marked canceled and the walk ends; otherwise
                    // the disk is faulted and the walk continues.
                    if (e.CancellationToken == _cancellationToken)
                    {
                        _logger.DebugException(e, "Build was canceled during an action on source disk '{0}'; the corresponding disk builder task will be marked as canceled", disk.Metadata.Name);
                        disk.WorkerTaskCompletionSource.TrySetCanceled();
                        throw;
                    }
                    else
                    {
                        // task cancellation was not requested; an exception was thrown within the task itself
                        _logger.DebugException(e, "An action on source disk '{0}' raised a cancellation exception; the corresponding disk builder task will be marked as faulted", disk.Metadata.Name);
                        disk.WorkerTaskCompletionSource.TrySetException(e);
                    }
                }
                catch (Exception e)
                {
                    _logger.DebugException(e, "An action on source disk '{0}' raised an exception; the corresponding disk builder task will be marked as faulted", disk.Metadata.Name);
                    disk.WorkerTaskCompletionSource.TrySetException(e);
                }
            }
        }

        /// <summary>
        /// Disposes every source volume and every non-null source disk. The disposing flag is not
        /// consulted.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_sourceVolumes != null)
            {
                foreach (TSourceVolume volume in _sourceVolumes)
                {
                    volume.Dispose();
                }
            }

            if (_sourceDisks != null)
            {
                foreach (TSourceDisk source in _sourceDisks)
                {
                    if (source != null)
                    {
                        source.Dispose();
                    }
                }
            }
        }
    }
}
