/*
 * Creates a VhdVirtualDiskMerger with the given merge buffer capacity, passed through unchanged.
 */
namespace Replay.Common.Implementation.Virtualization.Vhd
{
    public sealed class VhdVirtualDiskMergerFactory : IVhdVirtualDiskMergerFactory
    {
        public IVhdVirtualDiskMerger Create(int mergeBufferCapacity)
        {
            return new VhdVirtualDiskMerger(mergeBufferCapacity);
        }
    }
}
