/*
 * Lets a disk area expose a boot flag that callers can read and set.
 */
namespace Replay.Common.Implementation.Storage.VdsWrapper.DiskArea
{
    public interface IBootableArea
    {
        bool Bootable { get; set; }
    }
}
