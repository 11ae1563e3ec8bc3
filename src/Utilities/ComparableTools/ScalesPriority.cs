/*
 * Two values that name either the left or the right side as the priority.
 */
namespace Replay.Common.Implementation.Utilities.ComparableTools
{
    enum ScalesPriority
    {
        Left,

        Right,
    }
}
