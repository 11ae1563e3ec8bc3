namespace Replay.Common.Implementation.Utilities.IOWrappers
{
    /// <summary>
    /// Holds the replaceable file system wrappers.
    /// </summary>
    public interface IIOFacade
    {
        IDirectoryWrapper Directory { get; }

        IFileWrapper File { get; }

        IPathWrapper Path { get; }

        IDriveInfoWrapper DriveInfo { get; }
    }
}
