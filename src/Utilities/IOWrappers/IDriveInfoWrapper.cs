namespace Replay.Common.Implementation.Utilities.IOWrappers
{
    /// <summary>
    /// Replaceable drive information (System.IO.DriveInfo). No member is called yet by the code in the build.
    /// </summary>
    public interface IDriveInfoWrapper
    {
    }
}
