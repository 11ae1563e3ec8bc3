/*
 * Builds FileDownloader instances that all share the one hash calculator given to the factory,
 * each bound to the target passed to Create.
 */
using Replay.Common.Contracts.FileTransferring;
using Replay.Common.Contracts.Hash;

namespace Replay.Common.Implementation.FileTransferring {
	public class FileDownloaderFactory : IFileDownloaderFactory {
		private readonly IHashCalculator _hashCalculator;

		public FileDownloaderFactory(IHashCalculator hashCalculator) {
			_hashCalculator = hashCalculator;
		}

		public IFileDownloader Create(IFileDownloadTarget fileDownloadClient) {
			return new FileDownloader(fileDownloadClient, _hashCalculator);
		}		
	}
}
