/*
 * Two values that select whether a limit is a minimum or a maximum.
 */
namespace Replay.Common.Implementation.Utilities.ComparableTools
{
    enum LimitDirection
    {
        Min,

        Max,
    }
}
