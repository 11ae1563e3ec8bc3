namespace Replay.Common.Implementation.Utilities.IOWrappers
{
    /// <summary>
    /// Replaceable directory operations (System.IO.Directory). No member is called yet by the code in the build.
    /// </summary>
    public interface IDirectoryWrapper
    {
    }
}
