using Replay.Common.Contracts;

namespace Replay.Common.Implementation.Utilities.IOWrappers
{
    /// <summary>
    /// Provides default implementation of the file input and output methods
    /// </summary>
    public class IOFacade : IIOFacade
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IOFacade" /> class.
        /// </summary>
        /// <param name="directoryWrapper">The directory wrapper</param>
        /// <param name="pathWrapper">The file path wrapper</param>
        /// <param name="fileWrapper">The file wrapper</param>
        /// <param name="driveInfoWrapper">The drive info wrapper</param>
        public IOFacade(IDirectoryWrapper directoryWrapper, IPathWrapper pathWrapper, IFileWrapper fileWrapper, IDriveInfoWrapper driveInfoWrapper)
        {
            Directory = directoryWrapper;
            Path = pathWrapper;
            File = fileWrapper;
            DriveInfo = driveInfoWrapper;
        }

        /// <summary>
        /// Gets the directory input and output methods
        /// </summary>
        public IDirectoryWrapper Directory { get; private set; }

        /// <summary>
        /// Gets the file input and output methods
        /// </summary>
        public IFileWrapper File { get; private set; }

        /// <summary>
        /// Gets the path input and output methods
        /// </summary>
        public IPathWrapper Path { get; private set; }
        
        /// <summary>
        /// Gets the drive info input and output methods
        /// </summary>
        public IDriveInfoWrapper DriveInfo { get; private set; }
    }
}
