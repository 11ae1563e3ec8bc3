/*
 * Copies a file or stream in fixed 8192-byte blocks, seeking both streams to the same offset for
 * each block so that a failed block can be retried in place. The string overload deletes any
 * existing destination, opens both files and hands them to the stream overload. The stream
 * overload walks the source in full blocks and finishes with one final block. CopyBlockWithRetry
 * copies one block and advances the shared offset only when the copy succeeds.
 */
using System.IO;
using Replay.Logging;

namespace Replay.Common.Implementation.FileTransferring {
	public static class FileBlockCopyExtension {
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
		const int DefaultNumberOfRetries = 3;
		const int BlockSize = 8192;

		public static void BlockCopyFile(this string sourceFile, string destinationFile, int numberOfRetries = DefaultNumberOfRetries) {
		    if (File.Exists(destinationFile)) {
		        _logger.Debug("Destination file already exists. Deleting.");
                File.Delete(destinationFile);
		    }
		    // The source is opened read-only and the destination read/write, with the default sharing.
		    using (FileStream sourceStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read))
		    using (FileStream destinationStream = new FileStream(destinationFile, FileMode.OpenOrCreate)) {
                BlockCopyFile(sourceStream, destinationStream, numberOfRetries);
            }
        }

		public static void BlockCopyFile(Stream sourceStream, Stream destinationStream, int numberOfRetries = 3) {
			long bytesProcessed = 0;

			// The strict greater-than leaves the last block, even a full one, to the call below. A
			// 20000-byte source copies 8192, 8192, then 3616 bytes, and an 8192-byte source makes
			// only that final call.
			while (sourceStream.Length - bytesProcessed > BlockSize) {
				CopyBlockWithRetry(sourceStream, destinationStream, ref bytesProcessed, numberOfRetries);
			}

			int bytesToRead = (int)(sourceStream.Length - bytesProcessed);

			CopyBlockWithRetry(sourceStream, destinationStream, ref bytesProcessed, numberOfRetries, bytesToRead);
		}

		/// <summary>
		/// Retries the same offset recursively. With numberOfRetries of 3, up to four attempts
		/// happen in total before the exception is rethrown.
		/// </summary>
		private static void CopyBlockWithRetry(Stream sourceStream, Stream destinationStream, ref long bytesProcessed, int numberOfRetries, int blockSize = BlockSize) {
			try {
				byte[] buffer = new byte[blockSize];
				// Seeking on every attempt makes a retry reread the block from its start offset.
				sourceStream.Seek(bytesProcessed, SeekOrigin.Begin);
                int read = 0, n;
                while (read < blockSize && (n = sourceStream.Read(buffer, read, blockSize - read)) > 0) read += n;
                destinationStream.Seek(bytesProcessed, SeekOrigin.Begin);
				destinationStream.Write(buffer, 0, blockSize);
			}
			catch (System.Exception e) {
                if (
					numberOfRetries <= 0
				) {
					throw;
				} else {
                    _logger.TraceException(e, "Failed to copy block of file. Retrying. Number of retires left: {0}", numberOfRetries);
					--numberOfRetries;
                    CopyBlockWithRetry(sourceStream, destinationStream, ref bytesProcessed, numberOfRetries, blockSize);
					// The recursive call has already advanced bytesProcessed through ref, so
					// returning here keeps the line below from adding blockSize a second time.
					return;
				}
			}

			bytesProcessed += blockSize;
		}
	}
}
