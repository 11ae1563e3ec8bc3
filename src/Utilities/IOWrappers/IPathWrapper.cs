namespace Replay.Common.Implementation.Utilities.IOWrappers
{
    /// <summary>
    /// Replaceable path operations (System.IO.Path). No member is called yet by the code in the build.
    /// </summary>
    public interface IPathWrapper
    {
    }
}
