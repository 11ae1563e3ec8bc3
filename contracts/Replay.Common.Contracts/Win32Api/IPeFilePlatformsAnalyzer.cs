namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// Tells which platform a portable executable file is built for.
    /// </summary>
    public interface IPeFilePlatformsAnalyzer
    {
        /// <summary>
        /// Platform of the file; throws <see cref="Win32ApiFailedException"/> when the file cannot be read.
        /// </summary>
        PeFilePlatform GetPlatformForFile(string filePath);
    }
}
