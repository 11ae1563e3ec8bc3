using System;
using System.IO;

namespace Replay.Common.Contracts.Utilities
{
    /// <summary>
    /// Writes data into target files in sessions: open a session on a file, transfer pieces of
    /// data, then close it, optionally deleting what was written.
    /// </summary>
    public interface IDataTransferManager : IDisposable
    {
        Guid InitializeDataTransferSession(string target);

        void TransferData(string id, int count, Stream stream);

        void FinalizeDataTransferSession(string id, bool deleteData);
    }
}
