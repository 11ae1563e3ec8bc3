/*
 * Runs a minimal VolumesAndDisksWorker subclass to check source registration, the order Prepare,
 * Start, wait, and how per-source failures are reported. The Worker completes the task of each
 * source volume and disk, but throws for a volume labelled "bad". The test expects that one
 * failure to fault only that volume's task, mark the worker faulted and leave a failure reason on
 * that volume's status. The good volume and the disk are still expected to complete.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Moq;
using Replay.Common.Contracts.Diagnostics.O3EDiagnosticsService;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.VolumesAndDisksWorker;
using Xunit;

namespace Replay.Common.Implementation.Tests.Virtualization
{
    public class VolumesAndDisksWorkerTests
    {
        // Completes each source, except that a volume labelled "bad" throws.
        sealed class Worker : VolumesAndDisksWorker<WorkerSourceDisk, WorkerSourceVolume>
        {
            /// <summary>
            /// No cancellation is needed, since the run ends on its own once every source is
            /// handled.
            /// </summary>
            public Worker() : base(CancellationToken.None)
            {
            }

            /// <summary>
            /// Progress totals are fixed at zero because this test does not check progress.
            /// </summary>
            public override ulong TotalBytesToProcess => 0;

            public override ulong TotalBytesProcessed => 0;

            protected override void RunWorker(IDiagnosticContext context)
            {
                // The exception thrown here is expected to fault only the "bad" volume's task; the
                // good volume's task still completes and the disk loop below still runs.
                ForEachSourceVolume(v =>
                {
                    if (v.Metadata.Label == "bad")
                    {
                        throw new IOException("unreadable");
                    }

                    v.WorkerTaskCompletionSource.TrySetResult(null);
                });
                ForEachSourceDisk(d => d.WorkerTaskCompletionSource.TrySetResult(null));
            }

            protected override WorkerSourceVolume CreateSourceVolume(IVolumeMetadata volumeMetadata) => new WorkerSourceVolume { Metadata = volumeMetadata };

            protected override WorkerSourceDisk CreateSourceDisk(IDiskMetadata diskMetadata) => new WorkerSourceDisk { Metadata = diskMetadata };
        }

        /// <summary>
        /// The label doubles as the GUID part of the volume name, so "good" and "bad" get different
        /// names.
        /// </summary>
        static IVolumeMetadata Volume(string label, IDiskMetadata disk)
        {
            var volume = new Mock<IVolumeMetadata>();
            volume.SetupGet(v => v.Name).Returns(new VolumeName(@"\\?\Volume{" + label + @"}\", label));
            volume.SetupGet(v => v.Label).Returns(label);
            volume.SetupGet(v => v.Disks).Returns(new[] { disk });
            return volume.Object;
        }

        [Fact]
        public void RunsEachSourceAndCollectsTheFaultsOfTheFailedOnes()
        {
            var disk = Mock.Of<IDiskMetadata>(d => d.Number == 1 && d.Name == "Disk 1");
            IVolumeMetadata good = Volume("good", disk), bad = Volume("bad", disk);
            using (var worker = new Worker())
            {
                // Prepare with no disk or volume added fails with this exact message.
                Assert.Equal("Unable to prepare the volume/disks worker instance. No source disk or volume has been specified.",
                    Assert.Throws<InvalidOperationException>(() => worker.Prepare(null)).Message);
                worker.AddDisk(disk);
                worker.AddVolume(good);
                worker.AddVolume(bad);
                // A second disk with the same number 1 is rejected even though its name differs.
                Assert.Throws<ArgumentException>(() => worker.AddDisk(Mock.Of<IDiskMetadata>(d => d.Number == 1)));
                // Adding a volume already registered is rejected.
                Assert.Throws<ArgumentException>(() => worker.AddVolume(good));
                // Status entries are added by the test under each volume's name; the worker is
                // expected to record the failure reason there.
                worker.VolumesStatus.Add(good.Name, new VolumeExportStatus());
                worker.VolumesStatus.Add(bad.Name, new VolumeExportStatus());
                // Prepare, then Start, then wait on WorkerTask; the faulted volume does not make
                // the Wait throw.
                worker.Prepare(null);
                worker.Start(null);
                worker.WorkerTask.Wait();

                Assert.True(worker.IsFaulted);
                Assert.Equal(TaskStatus.RanToCompletion, worker.GetVolumeWorkerTask(good).Status);
                Assert.Equal(TaskStatus.Faulted, worker.GetVolumeWorkerTask(bad).Status);
                Assert.Equal(TaskStatus.RanToCompletion, worker.GetDiskWorkerTask(disk).Status);
                // After flattening, the only fault is the IOException from the "bad" volume.
                Assert.IsType<IOException>(Assert.Single(worker.GetFaultExceptions().Flatten().InnerExceptions));
                Assert.Null(worker.VolumesStatus[good.Name].FailureReason);
                Assert.NotNull(worker.VolumesStatus[bad.Name].FailureReason);
            }
        }
    }
}
