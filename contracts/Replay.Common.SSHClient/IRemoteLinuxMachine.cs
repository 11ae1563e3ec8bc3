using System.IO;

namespace Replay.Common.SSHClient
{
    /// <summary>
    /// A Linux machine reached over SSH: its files.
    /// </summary>
    public interface IRemoteLinuxMachine
    {
        bool FileExists(string path);

        void DeleteFile(string path);

        Stream OpenFileForRead(string path);

        /// <summary>Opens the file for reading and writing, creating it when absent.</summary>
        Stream CreateOrOpenFileForReadWrite(string path);
    }
}
