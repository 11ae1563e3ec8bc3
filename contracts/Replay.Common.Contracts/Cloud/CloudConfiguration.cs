using System;

namespace Replay.Common.Contracts.Cloud
{
    /// <summary>
    /// Transfer settings every cloud provider reads. Sizes are in bytes unless named otherwise;
    /// a zero timeout keeps the client library's default.
    /// </summary>
    public abstract class CloudConfiguration
    {
        public long MaxFileSizeMB { get; set; }

        public int ReadBufferSize { get; set; }

        public int WriteBufferSize { get; set; }

        /// <summary>
        /// The read buffer of a stream opened for a mounted volume.
        /// </summary>
        public int MountBufferSize { get; set; }

        public int MaxUploadThreads { get; set; }

        public uint MaxDownloadThreads { get; set; }

        public TimeSpan RequestTimeout { get; set; }

        public TimeSpan StreamingTimeout { get; set; }
    }
}
