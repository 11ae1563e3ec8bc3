namespace Replay.Common.Implementation.Utilities.IOWrappers
{
    /// <summary>
    /// Replaceable file operations (System.IO.File). No member is called yet by the code in the build.
    /// </summary>
    public interface IFileWrapper
    {
    }
}
