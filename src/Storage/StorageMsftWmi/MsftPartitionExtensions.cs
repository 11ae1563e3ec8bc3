namespace Replay.Common.Implementation.Storage.StorageMsftWmi
{
    using Replay.Common.Contracts.Storage;

    /// <summary>
    /// extension methods for msft partitions
    /// </summary>
    public static class MsftPartitionExtensions
    {
        /// <summary>
        /// gets a value indicating whether the current partition is bootable.
        /// </summary>
        /// <param name="msftPartition">current object</param>
        /// <returns>true if bootable, false otherwise</returns>
        public static bool IsBootable(this IMsftPartition msftPartition)
        {
            // A partition counts as bootable when it is either active or the boot partition;
            // either flag is enough.
            return msftPartition.IsActive || msftPartition.IsBoot;
        }
    }
}
