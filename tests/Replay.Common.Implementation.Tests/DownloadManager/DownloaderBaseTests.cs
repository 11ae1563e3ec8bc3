/*
 * Tests DownloaderBase through GatedDownloader, whose Start raises started, two progress events
 * and completed, waiting on a gate before each progress event. Pausing before StartTask holds the
 * task, and Resume releases it. A token that is already cancelled makes StartTask fail without
 * calling Start.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.DownloadManager;
using Replay.Common.Implementation.DownloadManager;
using Xunit;

namespace Replay.Common.Implementation.Tests.DownloadManager
{
    public class DownloaderBaseTests
    {
        [Fact]
        public async Task StartsPausesResumesAndRaisesEvents()
        {
            var events = new List<string>();
            using (var downloader = new GatedDownloader(CancellationToken.None))
            {
                // The base exposes the provider's size and URI.
                Assert.Equal(42, downloader.DownloadFileSize);
                Assert.Equal(new Uri("http://127.0.0.1/file.bin"), downloader.DownloadUri);
                downloader.DownloadStarted += (s, e) => events.Add("started");
                downloader.DownloadProgressChanged += (s, e) => events.Add("progress");
                // The sender must be the downloader itself, otherwise "?" is recorded.
                downloader.DownloadCompleted += (s, e) => events.Add(s == downloader ? "completed" : "?");

                downloader.Pause();
                var task = downloader.StartTask();
                // If the task is still blocked at the gate, WhenAny returns the 200 ms delay, so
                // the paused download has not finished.
                Assert.NotSame(task, await Task.WhenAny(task, Task.Delay(200)));
                downloader.Resume();
                // Segments of the URI are "/" and "file.bin", so Start returns the name at index
                // 1.
                Assert.Equal("file.bin", await task);
            }
            Assert.Equal(new[] { "started", "progress", "progress", "completed" }, events);

            var cancelled = new GatedDownloader(new CancellationToken(true));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled.StartTask());
            // Ran stays false, which shows cancellation was seen before Start ran.
            Assert.False(cancelled.Ran);
        }

        sealed class Provider : IDownloadProvider
        {
            public Uri DownloadUri => new Uri("http://127.0.0.1/file.bin");
            public long GetRemoteFileSize() => 42;
        }

        sealed class GatedDownloader : DownloaderBase
        {
            /// <summary>
            /// The gate starts open, so progress goes on without waiting until Pause closes it.
            /// </summary>
            readonly ManualResetEventSlim _running = new ManualResetEventSlim(true);
            public bool Ran;
            public GatedDownloader(CancellationToken token) : base(new Provider(), token) { }

            public override string Start()
            {
                Ran = true;
                OnDownloadStarted();
                for (int i = 0; i < 2; i++)
                {
                    _running.Wait();
                    OnDownloadProgressChanged(new ProgressChangedEventArgs());
                }
                OnDownloadCompleted(new DownloadCompletedEventArgs());
                return DownloadUri.Segments[1];
            }

            public override void Pause() => _running.Reset();
            public override void Resume() => _running.Set();
        }
    }
}
