namespace Replay.Common.Implementation.Virtualization.Vhd
{
    /// <summary>
    /// OWNERSHIP: Application (-lifetime).
    /// </summary>
    public interface IVhdVirtualDiskMergerFactory
    {
        /// <summary>
        /// The buffer capacity sets how much is merged per pass.
        /// </summary>
        IVhdVirtualDiskMerger Create(int mergeBufferCapacity);
    }
}
