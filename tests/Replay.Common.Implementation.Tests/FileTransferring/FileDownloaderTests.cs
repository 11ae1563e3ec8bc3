/*
 * Runs whole downloads through the downloader factory against an in-process FileDownloadTarget
 * serving a 300000-byte random file from a per-test temporary folder. The tests check chunked
 * progress and byte equality, and the target's errors for an unknown session id and a missing
 * file. They also check that a hash mismatch or a cancellation leaves no output file, and that an
 * idle session is disposed and forgotten. The constructor builds a fresh folder and target for
 * each test, and Dispose releases the target before deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Replay.Common.Contracts.FileTransferring;
using Replay.Common.Implementation.FileTransferring;
using Replay.Common.Implementation.Hash;
using Xunit;

namespace Replay.Common.Implementation.Tests.FileTransferring
{
    public class FileDownloaderTests : IDisposable
    {
        /// <summary>
        /// The GUID in the folder name keeps repeated or parallel runs apart; Dispose removes the
        /// folder recursively.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "ft-" + Guid.NewGuid().ToString("N"));
        readonly FileDownloadTarget _target = new FileDownloadTarget(new FileTransmitSessionFactory());
        readonly byte[] _data = new byte[300000];

        public FileDownloaderTests()
        {
            Directory.CreateDirectory(_dir);
            new Random(7).NextBytes(_data);
            File.WriteAllBytes(Path.Combine(_dir, "src.bin"), _data);
        }

        public void Dispose()
        {
            _target.Dispose();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Runs one download to completion: the request names the served source, the output goes to
        /// name inside the test folder, and Wait rethrows any failure inside an AggregateException,
        /// which is why the failure cases expect that type. Only the bytes-done half of each
        /// progress report is passed on.
        /// </summary>
        void Download(IFileDownloadTarget target, string name, Action<ulong> progress = null, CancellationToken token = default)
        {
            var request = new FileTransmitRequest { FileName = Path.Combine(_dir, "src.bin") };
            new FileDownloaderFactory(new HashCalculator()).Create(target)
                .StartDownloadFile(request, Path.Combine(_dir, name), token, (done, total) => progress?.Invoke(done)).Wait();
        }

        [Fact]
        public void PullsAServedFileInChunksAndVerifiesIt()
        {
            var progress = new List<ulong>();
            Download(_target, "copy.bin", progress.Add);
            // Progress is reported per chunk as a running total: two full 131072-byte chunks reach
            // 262144, and the last chunk adds the remaining 37856 to reach 300000.
            Assert.Equal(new ulong[] { 131072, 262144, 300000 }, progress);
            Assert.Equal(_data, File.ReadAllBytes(Path.Combine(_dir, "copy.bin")));
        }

        [Fact]
        public void FailsOnUnknownSessionMissingFileCorruptionAndCancel()
        {
            var id = Guid.NewGuid();
            // A freshly made GUID was never handed out by the target, so continuing it must fail
            // with that id quoted in the message.
            var unknown = Assert.Throws<ArgumentException>(() => _target.ContinueTransmitFile(id, 1));
            Assert.StartsWith("File transmit session with id '" + id + "' has not been found.", unknown.Message);
            var missing = Path.Combine(_dir, "none");
            var noFile = Assert.Throws<InvalidOperationException>(() => _target.StartNewFileTransmitSession(new FileTransmitRequest { FileName = missing }));
            Assert.Equal("File '" + missing + "' does not exist.", noFile.Message);

            // WrongHashTarget alters only the announced hash, so the bytes arrive intact yet fail
            // the check; the downloader must report corruption and leave no file behind.
            var bad = Assert.Throws<AggregateException>(() => Download(new WrongHashTarget(_target), "bad.bin"));
            Assert.Equal("File '" + Path.Combine(_dir, "bad.bin") + "' appeared to be corrupted.", bad.InnerException.Message);
            Assert.False(File.Exists(Path.Combine(_dir, "bad.bin")));

            var cts = new CancellationTokenSource();
            // The progress callback cancels the token after the first chunk, so the download stops
            // mid-file; the cancellation must come out as OperationCanceledException and the
            // partial file must be gone.
            var cancelled = Assert.Throws<AggregateException>(() => Download(_target, "part.bin", done => cts.Cancel(), cts.Token));
            Assert.IsAssignableFrom<OperationCanceledException>(cancelled.InnerException);
            Assert.False(File.Exists(Path.Combine(_dir, "part.bin")));
        }

        [Fact]
        public void ExpiresAnIdleSession()
        {
            var session = new IdleSession();
            using (var target = new FileDownloadTarget(new IdleSessionFactory(session)))
            {
                target.StartNewFileTransmitSession(new FileTransmitRequest());
                // IdleSession always reports its last activity six minutes back, so the target
                // must dispose it on its own; the test waits up to 15 seconds for that.
                Assert.True(session.Disposed.Wait(TimeSpan.FromSeconds(15)));
                // After expiry the id is no longer known, so ending it fails like any unknown
                // session.
                Assert.Throws<ArgumentException>(() => target.EndTransmitFile(session.Id));
            }
        }

        sealed class WrongHashTarget : IFileDownloadTarget
        {
            readonly IFileDownloadTarget _inner;
            public WrongHashTarget(IFileDownloadTarget inner) { _inner = inner; }
            public FileTransmitResponse StartNewFileTransmitSession(FileTransmitRequest request)
            {
                var response = _inner.StartNewFileTransmitSession(request);
                // Keeps the length and all but the first two hex digits, so only a comparison of
                // the values can catch the change.
                response.MD5Hash = "00" + response.MD5Hash.Substring(2);
                return response;
            }
            public Stream ContinueTransmitFile(Guid id, uint bytesToRead) => _inner.ContinueTransmitFile(id, bytesToRead);
            public void EndTransmitFile(Guid id) => _inner.EndTransmitFile(id);
            public void CancelTransmitFile(Guid id) => _inner.CancelTransmitFile(id);
        }

        sealed class IdleSession : IFileTransmitSession
        {
            public readonly ManualResetEventSlim Disposed = new ManualResetEventSlim();
            public Guid Id { get; } = Guid.NewGuid();
            public ulong FileSize => 0;
            public string MD5Hash => "";
            /// <summary>
            /// Computed on every read, so the session looks six minutes idle whenever it is
            /// checked.
            /// </summary>
            public DateTime LastActivity => DateTime.UtcNow.AddMinutes(-6);
            public Stream ContinueTransmitFile(uint bytesToRead) => throw new NotSupportedException();
            public void Dispose() => Disposed.Set();
        }

        sealed class IdleSessionFactory : IFileTransmitSessionFactory
        {
            readonly IFileTransmitSession _session;
            public IdleSessionFactory(IFileTransmitSession session) { _session = session; }
            /// <summary>
            /// Returns the same session for every request, so the test can watch that one instance
            /// get disposed.
            /// </summary>
            public IFileTransmitSession Create(FileTransmitRequest request) => _session;
        }
    }
}
