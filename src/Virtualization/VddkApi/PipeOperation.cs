/*
 * Codes a pipe operation as read (0), write (1) or close (2).
 */
namespace Replay.Common.Implementation.Virtualization.VddkApi
{
    public enum PipeOperation
    {
        Read = 0,
        Write = 1,
        Close = 2
    }
}
