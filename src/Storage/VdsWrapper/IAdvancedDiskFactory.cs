/*
 * Wraps a given IVdsDisk in an IAdvancedDisk for partition-level operations.
 */
namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    public interface IAdvancedDiskFactory
    {
        IAdvancedDisk Create(IVdsDisk disk);
    }
}
