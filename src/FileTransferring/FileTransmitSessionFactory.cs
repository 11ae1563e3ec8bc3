using System;
using Replay.Common.Contracts.FileTransferring;
using Replay.Common.Implementation.Hash;

namespace Replay.Common.Implementation.FileTransferring {
	/// <summary>
	/// Opens a FileTransmitSession with a new Id for the requested file, hashed with MD5 (the
	/// session's MD5Hash), and initialized so it is ready to serve chunks.
	/// </summary>
	public class FileTransmitSessionFactory : IFileTransmitSessionFactory {
		public IFileTransmitSession Create(FileTransmitRequest fileTransmitRequest) {
			var session = new FileTransmitSession(Guid.NewGuid(), fileTransmitRequest.FileName, new HashCalculator());
			session.Initialize();
			return session;
		}
	}
}
