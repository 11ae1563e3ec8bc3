/*
 * Builds circular buffers for a file path and size. Create prefers a memory-mapped buffer and
 * falls back to a file-stream buffer when construction throws an IOException, while
 * CreateFileCircularBuffer always builds the file-stream kind and attaches a release callback.
 */
using System;
using System.IO;
using Replay.Common.Contracts.Buffers;
using Replay.Logging;


namespace Replay.Common.Implementation.Buffers
{
    public class CircularBufferFactory : ICircularBufferFactory
    {
        static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public ICircularBuffer Create(string file, long maxSize)
        {
            try
            {
                return new MmfCircularBuffer( file, maxSize);
            }
            catch (IOException ex)
            {
                // Any IOException from the mapped constructor leads here, not only a memory
                // shortage.
                Logger.WarnException(ex, "There is no ability to create circular buffer based on memory mapped file due to lack of virtual memory. Will use file based circular buffer. This may affect performance.");
                return new FileBasedCircularBuffer(file, maxSize);
            }
        }
        
        /// <summary>
        /// The buffer runs this callback on its first Release call only, then clears it.
        /// </summary>
        public ICircularBuffer CreateFileCircularBuffer(Action releaseCallback, string file, long maxSize)
        {
            return new FileBasedCircularBuffer(releaseCallback, file, maxSize);
        }
    }
}
