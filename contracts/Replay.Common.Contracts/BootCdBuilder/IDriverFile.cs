using Replay.Common.Contracts.Win32Api;

namespace Replay.Common.Contracts.BootCdBuilder
{
    /// <summary>
    /// One file of a driver package, as the INF lists it for one platform.
    /// </summary>
    public interface IDriverFile
    {
        /// <summary>
        /// Where the file is expected: the INF folder, the disk path, the subdirectory and the name.
        /// </summary>
        string Path { get; }

        bool Exists { get; }

        PeFilePlatform SupportedPlatform { get; }
    }
}
