/*
 * Marks a disk area that can remove itself through one parameterless call.
 */
namespace Replay.Common.Implementation.Storage.VdsWrapper.DiskArea
{
    public interface IDeletableDiskArea
    {
        void Delete();
    }
}
