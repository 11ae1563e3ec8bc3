/*
 * Keeps a table of open write sessions, each mapping a new Guid to a FileStream created at a
 * target path, with every access guarded by one lock. A caller opens a session with
 * InitializeDataTransferSession, writes pieces into it with TransferData using the returned id as
 * a string, then ends it with FinalizeDataTransferSession, optionally deleting the file. A failed
 * write removes the session, closes its stream and deletes the file before rethrowing. Dispose
 * closes every stream still open and empties the table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

using Replay.Common.Contracts;
using Replay.Common.Contracts.Utilities;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.Utilities.DataTransferManager
{
    /// <summary>
    /// Provides default implementation for a data transfer manager
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Dlaczego nie?")]
    public sealed class DataTransferManager : IDataTransferManager
    {
        private static ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Guards _openSessions in all four methods, since the Dictionary itself is not
        /// thread-safe.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// The key is removed whenever its stream is disposed, so a present key always means a
        /// usable session.
        /// </summary>
        private readonly IDictionary<Guid, FileStream> _openSessions = new Dictionary<Guid, FileStream>();

        /// <summary>
        /// Initializes a new data transfer session
        /// </summary>
        /// <param name="target">The path to the data transfer target, which is a named ordered queue on a file system</param>
        /// <returns>The data transfer session identifier</returns>
        public Guid InitializeDataTransferSession(string target)
        {
            lock (_lock)
            {
                // Targets are matched against FileStream.Name ignoring case, so "Q.DAT" and
                // "q.dat" count as the same target.
                var isOpen = _openSessions.Values.FirstOrDefault(v => string.Equals(target, v.Name, StringComparison.OrdinalIgnoreCase));
                if (isOpen != null)
                {
                    _logger.Warn("Multiple data transfer sessions are not allowed. File {0} is already being used by a different session", target);
                    // A refused open is signalled by Guid.Empty rather than an exception, so
                    // callers must check the result.
                    return Guid.Empty;
                }

                var session = Guid.NewGuid();
                // FileMode.Create truncates an existing file. If the constructor throws, nothing
                // is added to the table and the exception propagates.
                FileStream stream = new FileStream(target, FileMode.Create, FileAccess.Write);
                _openSessions.Add(session, stream);
                _logger.Debug("Opened new data transfer session {0} to target {1}", session, target);
                return session;
            }
        }

        /// <summary>
        /// Finalizes the data transfer session
        /// </summary>
        /// <param name="id">The identifier of the session</param>
        /// <param name="deleteData">A flag indicating whether the data in target queue should be deleted</param>
        public void FinalizeDataTransferSession(string id, bool deleteData)
        {
            Guid session;
            // An unparsable id is only logged here, whereas TransferData throws for the same
            // input.
            if (!Guid.TryParse(id, out session))
            {
                _logger.Warn("Session identifier is not valid: {0}. Session cannot be closed",id);
                return;
            }

            lock (_lock)
            {
                if (!_openSessions.ContainsKey(session))
                {
                    _logger.Warn("Session with identifier {0} was not found. Nothing to close", id);
                    return;
                }

                try
                {
                    _logger.Debug("Close request received for session {0} ...", id);
                    FileStream stream = _openSessions[session];
                    // The path is read before disposal because Name is needed for the delete after
                    // the stream is closed.
                    var path = stream.Name;
                    // The session is removed before Dispose, so it is dropped even if Dispose
                    // throws and the catch rethrows.
                    _openSessions.Remove(session);
                    // The stream must be closed first, or File.Delete would hit a file this
                    // process still holds open.
                    stream.Dispose();
                    if (deleteData && File.Exists(path))
                    {
                        _logger.Debug("Data deletion requested. File {0} will be removed", path);
                        File.Delete(path);
                    }

                    _logger.Debug("Data transfer session {0} closed successfully", id);
                }
                catch (Exception ex)
                {
                    _logger.WarnException(ex, "Failed to close data transfer session: {0}", session);
                    throw;
                }
            }                    
        }

        /// <summary>
        /// Transfers a piece of data within an open data transfer session
        /// </summary>
        /// <param name="id">The identifier of the session</param>
        /// <param name="stream">The source stream</param>
        /// <param name="count">The number of bytes to transfer in the current piece</param>
        public void TransferData(string id, int count, Stream stream)
        {
            Guid session;
            // Both a malformed id and an unknown session raise InvalidOperationException with the
            // same localized message.
            if (!Guid.TryParse(id, out session))
            {
                var message = SafeFormatter.Format(UtilitiesLocalization.Culture, 
                    UtilitiesLocalization.DataTransferSessionWithIdentifierDoesNotExist, id);
                throw new InvalidOperationException(message);
            }

            lock (_lock)
            {
                if (!_openSessions.ContainsKey(session))
                {
                    var message = SafeFormatter.Format(UtilitiesLocalization.Culture,
                        UtilitiesLocalization.DataTransferSessionWithIdentifierDoesNotExist, id);
                    throw new InvalidOperationException(message);
                }

                try
                {
                    // A new buffer is sized to count on each call. For example, count 4096 reads
                    // 4096 bytes from the source and writes those 4096 to the file. A negative
                    // count fails here and falls into the catch, ending the session.
                    var buffer = new byte[count];
                    stream.ReadToBuffer(buffer, 0, count);
                    _openSessions[session].Write(buffer, 0, count);
                }
                catch (Exception ex)
                {
                    // Any read or write failure ends the session: it is removed, closed and its
                    // partial file deleted, then the original exception is rethrown.
                    FileStream fileStream = _openSessions[session];
                    string path = fileStream.Name;

                    _logger.ErrorException(ex, "Failed to write data to target file: {0}. Trying to close the session {1}", path, id);

                    _openSessions.Remove(session);
                    fileStream.Dispose();
                    if (File.Exists(path))
                    {
                        _logger.Debug("Session is now closed. Trying to delete the data for failed transfer: {0}", path);
                        File.Delete(path);
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// Disposes the data transfer manager
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Should not fail on dispose operation")]
        public void Dispose()
        {
            lock (_lock)
            {
                foreach (KeyValuePair<Guid, FileStream> openSession in _openSessions)
                {
                    if (openSession.Value != null)
                    {
                        // Each close is attempted on its own and failures are swallowed, so one
                        // bad stream does not stop the rest from closing.
                        try
                        {
                            openSession.Value.Dispose();
                        }
                        catch (Exception) {}
                    }
                }
                // The table is cleared after the loop, because changing a Dictionary during
                // foreach would throw.
                _openSessions.Clear();
            }
        }
    }
}
