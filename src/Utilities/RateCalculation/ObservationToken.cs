/*
 * Declares an empty class with no members of its own.
 */
namespace Replay.Common.Implementation.Utilities.RateCalculation
{
    public class ObservationToken
    {
    }
}
