/*
 * Serves one file to a caller in chunks. The constructor stores the path and hash calculator and
 * stamps the activity time. Initialize must run first: it opens the file, records its size and
 * hash, and rewinds it. Each ContinueTransmitFile call then copies the next exact-size chunk into
 * a new memory stream and refreshes LastActivity. Dispose closes the file.
 */
using System;
using System.IO;
// ReSharper disable once RedundantUsingDirective
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Contracts.FileTransferring;
using Replay.Common.Contracts.Hash;
using Replay.Localization.Base.Contracts;

namespace Replay.Common.Implementation.FileTransferring
{
    public class FileTransmitSession : IFileTransmitSession
    {
        private readonly string _filePath;
        private readonly IHashCalculator _hashCalculator;
        /// <summary>
        /// Null until Initialize opens the file and again after Dispose.
        /// </summary>
        private Stream _fileStream;

        public FileTransmitSession(Guid id, string filePath, IHashCalculator hashCalculator)
        {
            Tickle();
            _filePath = filePath;
            _hashCalculator = hashCalculator;
            Id = id;
        }

        public Guid Id { get; private set; }
        public ulong FileSize { get; private set; }
        public string MD5Hash { get; private set; }
        /// <summary>
        /// UTC time of construction or of the latest chunk request.
        /// </summary>
        public DateTime LastActivity { get; private set; }

        public void Initialize()
        {
            _fileStream = OpenFile(_filePath);
            FileSize = (ulong)_fileStream.Length;
            MD5Hash = _hashCalculator.ComputeHashStringForStream(_fileStream);
            // Rewinds so the first chunk starts at byte 0, whatever position hashing left behind.
            _fileStream.Seek(0, SeekOrigin.Begin);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It should be disposed elsewhere")]
        public Stream ContinueTransmitFile(uint bytesToRead)
        {
            Tickle();
            var ms = new MemoryStream((int) bytesToRead);
            var buf = new byte[bytesToRead];
            var bytesRead = _fileStream.Read(buf, 0, (int) bytesToRead);
            // Any short read throws, including at end of file, so requests must not run past
            // FileSize. For example, a 10-byte file read in 4-byte chunks gives 4 and 4, then a
            // third 4-byte request gets only 2 and throws; the caller must ask for 2.
            if (bytesRead != bytesToRead)
            {
                throw new InvalidOperationException(
                    SafeFormatter.Format(FileTransferringLocalization.Culture, FileTransferringLocalization.ErrorReadingFile,
                                         _filePath));
            }
            ms.Write(buf, 0, (int) bytesToRead);
            ms.Flush();
            // Rewound so the caller reads the chunk from its start; the caller owns and disposes
            // it.
            ms.Seek(0, SeekOrigin.Begin);
            return ms;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the managed file stream is released, so the finalizer path does nothing.
            if (!disposing)
            {
                return;
            }
            if (_fileStream != null)
            {
                _fileStream.Dispose();
                _fileStream = null;
            }
        }

        /// <summary>
        /// Override point for the byte source; it is reached only after OpenFile has checked that
        /// the file exists.
        /// </summary>
        protected virtual Stream OpenFileInternal(string filePath)
        {
            return File.OpenRead(filePath);
        }

        private Stream OpenFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw new InvalidOperationException(
                    SafeFormatter.Format(FileTransferringLocalization.Culture, FileTransferringLocalization.FileDoesNotExist,
                                         filePath));
            }
            return OpenFileInternal(filePath);
        }

        private void Tickle()
        {
            LastActivity = DateTime.UtcNow;
        }
    }
}
