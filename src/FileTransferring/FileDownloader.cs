/*
 * Downloads a file from an IFileDownloadTarget into a local path on a background task. It opens a
 * session, sizes the local file to the reported length, and pulls chunks of at most 128 KB in
 * order, writing each one and reporting progress. It then ends the session and compares a hash of
 * the written file with the hash the session reported. Any failure, including cancellation or a
 * hash mismatch, deletes the partial file and rethrows.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts;
using Replay.Common.Contracts.FileTransferring;
using Replay.Common.Contracts.Hash;
using Replay.Common.Implementation.Hash;
using Replay.Localization.Base.Contracts;

namespace Replay.Common.Implementation.FileTransferring {
	public class FileDownloader : IFileDownloader {
		public const uint BytesPerRead = 131072; // 128Kb
		private readonly IFileDownloadTarget _fileDownloadTarget;
		private readonly IHashCalculator _hashCalculator;

		public FileDownloader(IFileDownloadTarget fileDownloadTarget, IHashCalculator hashCalculator) {
			_fileDownloadTarget = fileDownloadTarget;
			_hashCalculator = hashCalculator;
		}

		public Task StartDownloadFile(FileTransmitRequest fileTransmitRequest, string filePath, CancellationToken cancellationToken, ProgressCallback progressCallback) {
			// If the token is already cancelled, the task is cancelled without running the
			// download.
			return Task.Factory.StartNew(() => DownloadFileInternal(fileTransmitRequest, filePath, cancellationToken, progressCallback), cancellationToken);
		}

		private void DownloadFileInternal(FileTransmitRequest fileTransmitRequest, string filePath, CancellationToken cancellationToken, ProgressCallback progressCallback) {
			if (File.Exists(filePath)) {
				File.Delete(filePath);
			}

			try {
				FileTransmitResponse fileTransmitResponse = _fileDownloadTarget.StartNewFileTransmitSession(fileTransmitRequest);

				using (FileStream stream = File.Create(filePath)) {
					var fileTransmitSessionId = Guid.Parse(fileTransmitResponse.FileTransmitSessionId);

					stream.SetLength((long)fileTransmitResponse.FileSize);

					ulong numberOfBytesToDownload = fileTransmitResponse.FileSize;
					ulong numberOfBytesDownloaded = 0;

					// For a 300000-byte file the chunk sizes are 131072, 131072 and 37856. A
					// zero-length file skips the loop and goes straight to EndTransmitFile.
					while (numberOfBytesToDownload > 0) {
						// Cancellation is checked once per chunk, before that chunk is requested.
						if (cancellationToken.IsCancellationRequested) {
							_fileDownloadTarget.CancelTransmitFile(fileTransmitSessionId);
							cancellationToken.ThrowIfCancellationRequested();
						}

						uint currentlyRead = BytesPerRead;

						if (numberOfBytesToDownload < currentlyRead) {
							currentlyRead = (uint) numberOfBytesToDownload;
						}

						using(var incomingBuffer = _fileDownloadTarget.ContinueTransmitFile(fileTransmitSessionId, currentlyRead)) {
							byte[] buffer = new byte[(int)currentlyRead];
							uint bytesToRead = currentlyRead;
							uint totalBytesRead = 0;
							// The returned stream may deliver a chunk over several reads. A read
							// of 0 before the chunk is complete means the target sent less than
							// asked, which is reported as a download error.
							while (totalBytesRead < currentlyRead) {
								var bytesRead = (uint) incomingBuffer.Read(buffer, (int) totalBytesRead, (int) bytesToRead);
								if (bytesRead == 0) {
									throw new InvalidOperationException(SafeFormatter.Format(FileTransferringLocalization.Culture, FileTransferringLocalization.ErrorDownloadingFile,
										fileTransmitRequest.FileName));
								}

								totalBytesRead += bytesRead;
								bytesToRead -= bytesRead;
							}

							stream.Write(buffer, 0, (int) currentlyRead);
						}

						numberOfBytesDownloaded += currentlyRead;
						numberOfBytesToDownload -= currentlyRead;

						if (progressCallback != null) {
							progressCallback.Invoke(numberOfBytesDownloaded, fileTransmitResponse.FileSize);
						}
					}

					_fileDownloadTarget.EndTransmitFile(fileTransmitSessionId);

					stream.Flush();
					// Rewinds so the hash is taken over the whole file rather than from its end.
					stream.Seek(0, SeekOrigin.Begin);

					string streamHash = _hashCalculator.ComputeHashStringForStream(stream);

					// we should use StringCompare instead of ==, because of the casing, etc
					if (string.Compare(streamHash, fileTransmitResponse.MD5Hash, StringComparison.OrdinalIgnoreCase) != 0) {
						throw new InvalidOperationException(SafeFormatter.Format(FileTransferringLocalization.Culture, FileTransferringLocalization.FileAppearedToBeCorrupted, filePath));
					}
				}
			}
			catch {
				// The file is deleted here because it may be only partly written or may have
				// failed the hash check.
				if (File.Exists(filePath)) {
					File.Delete(filePath);
				}

				throw;
			}
		}
	}
}
