/*
 * Serves file transfers as a set of sessions. A request creates a session through the injected
 * factory, later calls look it up by id and pull streams of the requested size from it, and ending
 * or cancelling removes and disposes it. A background task started by the constructor disposes
 * sessions that have been idle too long. All sessions live in one shared ConcurrentList: lookups
 * take its read lock, while removal, expiry and Dispose take its write lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts.FileTransferring;
using Replay.Localization.Base.Contracts;

namespace Replay.Common.Implementation.FileTransferring {
    #region FileDownloadClient

    /// <summary>
    /// Sends file to client.
    /// </summary>
    public sealed class FileDownloadTarget : IFileDownloadTarget, IDisposable {
        /// <summary>
        /// Delay in milliseconds between idle-session sweeps in MonitorSessions, that is 10
        /// seconds.
        /// </summary>
        const uint PollingInterval = 10000;
        const uint SessionLifetime = 300000; // timeout = 5 min
        private readonly IFileTransmitSessionFactory _fileTransmitSessionFactory;

		private Task _monitorSessionsTask;
		private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

		private ConcurrentList<IFileTransmitSession> _fileTransmitSessions = new ConcurrentList<IFileTransmitSession>();

        /// <summary>
        /// Initializes a new instance of the <see cref="FileDownloadTarget" /> class.
        /// </summary>
        public FileDownloadTarget(IFileTransmitSessionFactory fileTransmitSessionFactory) {
            _fileTransmitSessionFactory = fileTransmitSessionFactory;
            // The token passed here stops the task from starting only if it is already cancelled;
            // once running, the loop stops by polling the same source.
            _monitorSessionsTask = Task.Factory.StartNew(MonitorSessions, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Starts the new file transmitting process.
        /// </summary>
        /// <param name="fileTransmitRequest">The request.</param>
        /// <returns></returns>
        public FileTransmitResponse StartNewFileTransmitSession(FileTransmitRequest fileTransmitRequest) {
            var session = _fileTransmitSessionFactory.Create(fileTransmitRequest);
            _fileTransmitSessions.Add(session);

            // The id goes out as a string; the other methods take it back as a Guid and match it
            // against session.Id.
            return new FileTransmitResponse { FileSize = session.FileSize, FileTransmitSessionId = session.Id.ToString(), MD5Hash = session.MD5Hash };
        }

        /// <summary>
        /// Continues the transmit file.
        /// </summary>
        /// <param name="fileTransmitSessionId">The file transmit session id.</param>
        /// <param name="bytesToRead">The bytes to read.</param>
        /// <returns>Stream of data, which has to be transmitted.</returns>
        public Stream ContinueTransmitFile(Guid fileTransmitSessionId, uint bytesToRead) {

            using (_fileTransmitSessions.LockForRead()) {
                // SingleOrDefault returns null when no session matches and throws if two sessions
                // share the id.
                IFileTransmitSession session = _fileTransmitSessions.SingleOrDefault(x => x.Id == fileTransmitSessionId);

                if (session != null) {
                    return session.ContinueTransmitFile(bytesToRead);
                }
                else {
                    throw new ArgumentException(SafeFormatter.Format(
                        FileTransferringLocalization.Culture,
                        FileTransferringLocalization.SessionWithIdHasNotBeenFound, fileTransmitSessionId), "fileTransmitSessionId");
                }
            }
        }


        /// <summary>
        /// Ends the transmit file.
        /// </summary>
        /// <param name="fileTransmitSessionId">The file transmit session id.</param>
        public void EndTransmitFile(Guid fileTransmitSessionId) {
            // The write lock is needed because the list changes. An unknown id throws
            // ArgumentException, so ending the same session twice fails on the second call.
            using (_fileTransmitSessions.LockForWrite()) {
                IFileTransmitSession session = _fileTransmitSessions.SingleOrDefault(x => x.Id == fileTransmitSessionId);

                if (session != null) {
                    _fileTransmitSessions.Remove(session);
                    session.Dispose();
                }
                else {
                    throw new ArgumentException(SafeFormatter.Format(
                        FileTransferringLocalization.Culture,
                        FileTransferringLocalization.SessionWithIdHasNotBeenFound, fileTransmitSessionId), "fileTransmitSessionId");
                }
            }
        }

        /// <summary>
        /// Cancels the transmit file.
        /// </summary>
        /// <param name="fileTransmitSessionId">The file transmit session id.</param>
        public void CancelTransmitFile(Guid fileTransmitSessionId) {
            // Behaves like EndTransmitFile: the session is removed and disposed, and an unknown id
            // throws.
            using (_fileTransmitSessions.LockForWrite()) {
                IFileTransmitSession session = _fileTransmitSessions.SingleOrDefault(x => x.Id == fileTransmitSessionId);

                if (session != null) {
                    _fileTransmitSessions.Remove(session);
                    session.Dispose();
                }
                else {
                    throw new ArgumentException(SafeFormatter.Format(
                        FileTransferringLocalization.Culture,
                        FileTransferringLocalization.SessionWithIdHasNotBeenFound, fileTransmitSessionId), "fileTransmitSessionId");
                }
            }
        }

		/// <summary>
		/// Sessions and the list are disposed first, then the token is cancelled and the monitor
		/// task is awaited, with any exception it throws swallowed. The token source is disposed
		/// last, once the task no longer reads it. Each field is set to null after release, so a
		/// second Dispose call does nothing.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's normal")]
		public void Dispose() {
			if (_fileTransmitSessions != null) {
				using (_fileTransmitSessions.LockForWrite()) {
					foreach (var session in _fileTransmitSessions) {
						session.Dispose();
					}
					_fileTransmitSessions.Clear();
				}
				_fileTransmitSessions.Dispose();
				_fileTransmitSessions = null;
			}
			if (_cancellationTokenSource != null) {
				_cancellationTokenSource.Cancel();
			}
			if (_monitorSessionsTask != null) {
				try {
					_monitorSessionsTask.Wait();
				}
				catch {
				}
				_monitorSessionsTask.Dispose();
				_monitorSessionsTask = null;
			}
			if (_cancellationTokenSource != null) {
				_cancellationTokenSource.Dispose();
				_cancellationTokenSource = null;
			}
		}

		private void MonitorSessions() {
			while (!_cancellationTokenSource.IsCancellationRequested) {
			using(_fileTransmitSessions.LockForWrite()) {
					// A session expires once more than SessionLifetime has passed since its
					// LastActivity, which is compared with DateTime.UtcNow and so has to be a UTC
					// time. A session last active 5 minutes 1 second ago is removed; one at 4
					// minutes 59 seconds survives until a later sweep.
					var sessionsToTerminate = _fileTransmitSessions.Where(session => DateTime.UtcNow - session.LastActivity > new TimeSpan(0, 0, 0, 0, (int)SessionLifetime)).ToList();
					// Matches are collected with ToList first, so the list is not changed while
					// Where is still enumerating it.
					foreach (var session in sessionsToTerminate) {
						_fileTransmitSessions.Remove(session);
						session.Dispose();
					}
				}
				// WaitOne on the token's handle returns early on cancellation, so Dispose does not
				// sit out a full 10-second interval.
				_cancellationTokenSource.Token.WaitHandle.WaitOne(new TimeSpan(0, 0, 0, 0, (int)PollingInterval));
			}
		}
    }

    #endregion
}
