using System.IO;

namespace Replay.Common.Contracts.Hash
{
    /// <summary>
    /// Computes one kind of digest of a stream, a file or part of a buffer.
    /// </summary>
    public interface IHashCalculator
    {
        /// <summary>
        /// Digest size in bytes.
        /// </summary>
        uint HashBufferLength { get; }

        /// <summary>
        /// Lowercase hex digest of the stream from its current position.
        /// </summary>
        string ComputeHashStringForStream(Stream stream);

        /// <summary>
        /// Digest of the whole stream.
        /// </summary>
        byte[] ComputeHashForStream(Stream stream);

        /// <summary>
        /// Lowercase hex digest of the file.
        /// </summary>
        string ComputeHashForFile(string path);

        byte[] ComputeHashForBuffer(byte[] buffer, uint offset, uint length);
    }
}
