/*
 * Lists the stages of a disk change, from not yet started through running to done, failed or
 * aborted.
 */
namespace Replay.Common.Implementation.Storage.VdsWrapper.DiskChange
{
    public enum DiskChangeStatus
    {
        NotStarted,
        Running,
        Done,
        Error,
        Aborted
    }
}
