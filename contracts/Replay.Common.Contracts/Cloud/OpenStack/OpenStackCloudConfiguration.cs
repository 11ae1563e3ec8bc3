namespace Replay.Common.Contracts.Cloud.OpenStack
{
    public class OpenStackCloudConfiguration : CloudConfiguration
    {
        /// <summary>
        /// The size of one segment of a large object, in bytes.
        /// </summary>
        public long LargeObjectSegmentSize { get; set; }

        /// <summary>
        /// How many filled segments may wait for upload before a write blocks.
        /// </summary>
        public int MaxSegmentBufferCapacity { get; set; }
    }
}
