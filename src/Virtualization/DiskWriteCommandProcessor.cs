/*
 * Routes write commands to virtual disks chosen by each command's DiskNumber, buffering serialized
 * data in a DiskDataAccumulator whose flushes go through FlushStream to the active disk. A disk is
 * opened with BeginBatch when first used, and closed with a flush and EndBatch when a command for
 * another disk arrives or on disposal. A failed flush is retried after every disk is replaced
 * through a callback, with growing waits, before the failure callback runs and the exception is
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Replay.Logging;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;

namespace Replay.Common.Implementation.Virtualization
{
    public sealed class DiskWriteCommandProcessor : IDisposable
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private const int MinBlockSize = 20 * 1024 * 1024;
        private const int MaxWriteRetryCount = 3;

        private readonly Action<VolumeName, UInt64> _progressCallback;
        private readonly Func<IDictionary<UInt32, IVirtualDisk>> _replaceDisksOnFailureCallback;
        private readonly Action<UInt32, VolumeName, Exception> _failureCallback;
        private readonly DiskDataAccumulator _diskDataAccumulator;

        private IDictionary<UInt32, IVirtualDisk> _virtualDisks;
        
        public DiskWriteCommandProcessor(IDictionary<UInt32, IVirtualDisk> virtualDisks, VirtualDiskTarget target, Action<VolumeName, UInt64> progressCallback,
            Func<IDictionary<UInt32, IVirtualDisk>> replaceDisksOnFailureCallback, Action<UInt32, VolumeName, Exception> failureCallback = null)
        {
            _virtualDisks = virtualDisks;
            Target = target;
            _progressCallback = progressCallback;
            _replaceDisksOnFailureCallback = replaceDisksOnFailureCallback;
            _failureCallback = failureCallback;
            _diskDataAccumulator = new DiskDataAccumulator(FlushStream, MinBlockSize);
        }

        private VirtualDiskTarget Target { get; set; }
        private IVirtualDisk ActiveVirtualDisk
        {
            // Looks the disk up by the active command's number on each access, so it follows any
            // dictionary swapped in by ReplaceDisks.
            get { return ActiveCommand == null ? null : _virtualDisks[ActiveCommand.DiskNumber]; }
        }

        private DiskWriteCommand ActiveCommand { get; set; }

        #region Implementation of IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        public void WriteCommand(DiskWriteCommand diskWriteCommand)
        {
            SetActiveCommand(diskWriteCommand);
            WriteData(diskWriteCommand);

            // Progress is reported once the command is queued in the accumulator, which may be
            // before its data reaches the disk.
            if (_progressCallback != null) _progressCallback(diskWriteCommand.FromVolume, diskWriteCommand.ByteLength);
        }

        private void SetActiveCommand(DiskWriteCommand newDiskWriteCommand)
        {
            // SwitchDisk runs before ActiveCommand is replaced, so ActiveVirtualDisk still names
            // the previous disk and that disk's buffered data is flushed to it before the new disk
            // opens.
            if (ActiveCommand == null || ActiveCommand.DiskNumber != newDiskWriteCommand.DiskNumber)
                SwitchDisk(_virtualDisks[newDiskWriteCommand.DiskNumber]);

            ActiveCommand = newDiskWriteCommand;
            // The disk's own sector size overwrites the command's value before the command is
            // serialized.
            ActiveCommand.SectorSize = ActiveVirtualDisk.SectorSize;
        }
        
        private void SwitchDisk(IVirtualDisk virtualDisk)
        {
            if (ActiveVirtualDisk != null)
                CloseDisk(ActiveVirtualDisk);
            OpenDiskSafely(virtualDisk);
        }

        private void WriteData(DiskWriteCommand diskWriteCommand)
        {
            _diskDataAccumulator.Write(diskWriteCommand);
        }
        
        private void OpenDiskSafely(IVirtualDisk virtualDisk)
        {
            // Any exception from BeginBatch is discarded, so the switch goes ahead whatever the
            // outcome.
            try
            {
                virtualDisk.BeginBatch(Target);
            }
            catch
            {
                // ignored
            }
        }
        
        private void CloseDisk(IVirtualDisk virtualDisk)
        {
            if (virtualDisk == null) return;
            // Buffered data must reach this disk before its batch ends.
            _diskDataAccumulator.Flush();
            virtualDisk.EndBatch();
        }
        
        private void Dispose(bool disposing)
        {
            if (!disposing) return;

            // Closing comes first so the remaining data is flushed. If the accumulator were
            // disposed first, Flush would find a null stream and the data would be lost.
            CloseDisk(ActiveVirtualDisk);
            _diskDataAccumulator.Dispose();
        }

        private void FlushStream(MemoryStream stream)
        {
            WriteWithRetry(() =>
            {
                // Rewinding inside the retried action lets every attempt send the full buffer from
                // the start.
                stream.Seek(0, SeekOrigin.Begin);
                ActiveVirtualDisk.WriteStream(Target, stream);
            });
        }

        private void ReplaceDisks()
        {
            // Every current disk is disposed before the callback supplies the replacement
            // dictionary.
            _virtualDisks.Values.ForEach(vd => vd.Dispose());
            _virtualDisks = _replaceDisksOnFailureCallback();
        }
        
        private void WriteWithRetry(Action action)
        {
            var retryCount = 0;
            while (true)
            {
                try
                {
                    action();
                    break;
                }
                catch (Exception ex)
                {
                    ++retryCount;
                    _logger.DebugException(ex, "Write operation has failed ({0}/{1})", retryCount, MaxWriteRetryCount);
                    // Without a replace callback the first failure is final. Otherwise at most
                    // three attempts run.
                    if (_replaceDisksOnFailureCallback == null || retryCount >= MaxWriteRetryCount)
                    {
                        if (_failureCallback != null) _failureCallback(ActiveCommand.DiskNumber, ActiveCommand.FromVolume, ex);
                        throw;
                    }
                    
                    // The wait grows with each attempt: 2 minutes after the first failure and 4
                    // after the second. The third failure rethrows.
                    var wait = retryCount * 2;
                    _logger.Debug("Waiting for {0} minutes before continue export disk #{1}", wait, ActiveCommand.DiskNumber);
                    Thread.Sleep(wait * 60 * 1000);
                    
                    ReplaceDisks();
                    // The active command's disk is looked up in the new dictionary and its batch
                    // is reopened before the action runs again.
                    OpenDiskSafely(ActiveVirtualDisk);
                }
            }
        }
    }
}
